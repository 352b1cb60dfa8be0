/*
 * Adapts an async delegate into a WAMP RPC operation. Every Invoke overload funnels into the
 * five-argument one. That overload starts ExecuteAsync without awaiting it and returns a handle
 * whose Cancel trips the token given to the delegate. ExecuteAsync decodes the arguments into an
 * RpcInvocation and awaits the delegate, then reports the result or an error back through the
 * router callback.
 */
using System.Threading;
using Sentry;
using LordaNex.Sync.Service.Diagnostics;
using WampSharp.V2.Core.Contracts;
using WampSharp.Core.Serialization;
using WampSharp.V2.Rpc;

namespace LordaNex.Sync.Service.Rpc;

public sealed class DelegateRpcOperation : IWampRpcOperation
{
	private readonly Func<RpcInvocation, CancellationToken, Task<object?>> _handler;

	public DelegateRpcOperation(
		string procedure,
		Func<RpcInvocation, CancellationToken, Task<object?>> handler)
	{
		Procedure = procedure;
		_handler = handler;
	}

	public string Procedure { get; }

	public IWampCancellableInvocation Invoke<TMessage>(
		IWampRawRpcOperationRouterCallback caller,
		IWampFormatter<TMessage> formatter,
		InvocationDetails details)
	{
		return Invoke(caller, formatter, details, [], new Dictionary<string, TMessage>());
	}

	public IWampCancellableInvocation Invoke<TMessage>(
		IWampRawRpcOperationRouterCallback caller,
		IWampFormatter<TMessage> formatter,
		InvocationDetails details,
		TMessage[] arguments)
	{
		return Invoke(caller, formatter, details, arguments, new Dictionary<string, TMessage>());
	}

	public IWampCancellableInvocation Invoke<TMessage>(
		IWampRawRpcOperationRouterCallback caller,
		IWampFormatter<TMessage> formatter,
		InvocationDetails details,
		TMessage[] arguments,
		IDictionary<string, TMessage> argumentsKeywords)
	{
		var cancellation = new CancellationTokenSource();
		// The task is not awaited, so the handle returns at once and the outcome is sent later
		// through caller. Null argument collections become empty ones, so ExecuteAsync does not
		// receive null.
		_ = ExecuteAsync(caller, formatter, arguments ?? [], argumentsKeywords ?? new Dictionary<string, TMessage>(), cancellation.Token);
		return new CancellableInvocation(cancellation);
	}

	private async Task ExecuteAsync<TMessage>(
		IWampRawRpcOperationRouterCallback caller,
		IWampFormatter<TMessage> formatter,
		TMessage[] arguments,
		IDictionary<string, TMessage> argumentsKeywords,
		CancellationToken cancellationToken)
	{
		try
		{
			object?[] positionalArguments = arguments.Select(argument => formatter.Deserialize<object?>(argument)).ToArray();
			IDictionary<string, object?> keywordArguments = argumentsKeywords.ToDictionary(
				pair => pair.Key,
				pair => formatter.Deserialize<object?>(pair.Value));
			// Keyword arguments are copied into an ordinal dictionary, so RpcInvocation lookups
			// match names exactly and case-sensitively.
			var invocation = new RpcInvocation(
				positionalArguments,
				new Dictionary<string, object?>(keywordArguments, StringComparer.Ordinal));

			object? result = await _handler(invocation, cancellationToken).ConfigureAwait(false);

			// A null result sends no arguments. Any other value, such as a SqlRawResult, is
			// serialized as the single positional argument.
			TMessage[] resultArguments = result is null ? [] : [formatter.Serialize(result)];
			caller.Result(formatter, new ResultDetails(), resultArguments, null);
		}
		catch (WampException exception)
		{
			// Handlers report expected failures by throwing WampException. Its URI is passed
			// through, and each detail value is serialized into the error details.
			caller.Error(
				formatter,
				new Dictionary<string, TMessage>(),
				exception.ErrorUri,
				[],
				exception.Details.ToDictionary(pair => pair.Key, pair => formatter.Serialize(pair.Value)));
		}
		catch (OperationCanceledException)
		{
			caller.Error(
				formatter,
				new Dictionary<string, TMessage>(),
				"wamp.error.canceled",
				[],
				new Dictionary<string, TMessage>());
		}
		catch (Exception exception)
		{
			// Other exceptions are logged and sent to Sentry tagged with the procedure, then
			// reported as a generic internal error without the exception text.
			ConsoleLogger.Error($"Niezapisany błąd obsługi RPC {Procedure}.", exception);
			await SentryReporter.CaptureAsync(exception, scope =>
			{
				scope.SetTag("rpc.procedure", Procedure);
			}).ConfigureAwait(false);

			caller.Error(
				formatter,
				new Dictionary<string, TMessage>(),
				"wamp.error.internal_error",
				[],
				new Dictionary<string, TMessage>());
		}
	}

	/// <summary>
	/// Interrupt details are ignored; Cancel only signals the token that the handler received.
	/// </summary>
	private sealed class CancellableInvocation : IWampCancellableInvocation
	{
		private readonly CancellationTokenSource _cancellation;

		public CancellableInvocation(CancellationTokenSource cancellation)
		{
			_cancellation = cancellation;
		}

		public void Cancel(InterruptDetails details)
		{
			_cancellation.Cancel();
		}
	}
}
