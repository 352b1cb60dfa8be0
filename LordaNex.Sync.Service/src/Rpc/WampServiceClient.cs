/*
 * Runs a connect, register and wait loop. Each pass opens a new channel, registers every operation
 * and then waits until the connection breaks. A broken or failed connection is logged, and the
 * loop waits the reconnect delay before the next pass. Cancelling the token ends the loop, closing
 * the channel if cancellation comes while connecting or waiting.
 */
using LordaNex.Sync.Service.Diagnostics;
using WampSharp.V2;
using WampSharp.V2.Rpc;

namespace LordaNex.Sync.Service.Rpc;

/// <summary>
/// Keeps the service's operations registered on the router: after a broken connection or a failed
/// connect it waits the reconnect delay and connects again, until the token is cancelled.
/// </summary>
public sealed class WampServiceClient
{
	private readonly string _serverUrl;
	private readonly string _realm;
	private readonly TimeSpan _reconnectDelay;
	private readonly IReadOnlyList<IWampRpcOperation> _operations;

	public WampServiceClient(
		string serverUrl,
		string realm,
		TimeSpan reconnectDelay,
		IEnumerable<IWampRpcOperation> operations)
	{
		_serverUrl = serverUrl;
		_realm = realm;
		_reconnectDelay = reconnectDelay;
		// Copied once, so every reconnect registers the same operations.
		_operations = operations.ToList();
	}

	public async Task RunAsync(CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			// A fresh channel for each pass, disposed at the end of that pass whether it connected
			// or not.
			await using (var channel = new WampChannel(_serverUrl, _realm))
			{
				try
				{
					await channel.OpenAsync(cancellationToken).ConfigureAwait(false);
					foreach (IWampRpcOperation operation in _operations)
					{
						await channel.RegisterAsync(operation, cancellationToken).ConfigureAwait(false);
						ConsoleLogger.Verbose($"Zarejestrowano {operation.Procedure}.");
					}

					ConsoleLogger.Info($"Połączono z {_serverUrl} (portal {_realm}); zarejestrowano operacji: {_operations.Count}.");
					string reason = await channel.ConnectionBroken.WaitAsync(cancellationToken).ConfigureAwait(false);
					ConsoleLogger.Error($"Połączenie WAMP przerwane: {reason}");
				}
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					await channel.CloseAsync().ConfigureAwait(false);
					return;
				}
				catch (Exception exception)
				{
					ConsoleLogger.Error($"Nie udało się połączyć z {_serverUrl}: {exception.Message}");
				}
			}

			ConsoleLogger.Info($"Ponowne połączenie za {_reconnectDelay.TotalSeconds:0.#} s.");
			try
			{
				// Cancellation during the delay ends the run without another attempt.
				await Task.Delay(_reconnectDelay, cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				return;
			}
		}
	}
}
