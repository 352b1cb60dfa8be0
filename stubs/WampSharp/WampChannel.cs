// Stand-in for the WampSharp client library (see Contracts.cs): one WAMP v2 session as a callee,
// JSON over a WebSocket (subprotocol wamp.2.json).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Serialization;
using WampSharp.V2.Core.Contracts;
using WampSharp.V2.Rpc;

namespace WampSharp.V2;

/// <summary>
/// OpenAsync joins the realm, RegisterAsync offers an operation, and ConnectionBroken completes with
/// the reason once the router ends the session or the socket drops.
/// </summary>
public sealed class WampChannel : IAsyncDisposable
{
    private const int Hello = 1, Welcome = 2, Abort = 3, Goodbye = 6, Error = 8;
    private const int Register = 64, Registered = 65, Invocation = 68, Interrupt = 69, Yield = 70;

    private readonly ClientWebSocket _socket = new();
    private readonly Uri _serverUri;
    private readonly string _realm;
    private readonly JsonFormatter _formatter = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JArray>> _requests = new();
    private readonly ConcurrentDictionary<long, IWampRpcOperation> _registering = new();
    private readonly ConcurrentDictionary<long, IWampRpcOperation> _registrations = new();
    private readonly ConcurrentDictionary<long, Callback> _invocations = new();
    private readonly TaskCompletionSource<string> _broken = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task _receiveLoop = Task.CompletedTask;
    private long _lastRequestId;
    private bool _closing;

    public WampChannel(string serverUrl, string realm)
    {
        _serverUri = new Uri(serverUrl);
        _realm = realm;
        _socket.Options.AddSubProtocol("wamp.2.json");
    }

    public Task<string> ConnectionBroken => _broken.Task;

    public async Task OpenAsync(CancellationToken cancellationToken)
    {
        await _socket.ConnectAsync(_serverUri, cancellationToken).ConfigureAwait(false);
        var welcome = Expect(0);
        _receiveLoop = Task.Run(ReceiveLoopAsync, CancellationToken.None);
        // Announces only the callee role, so this channel can register and answer procedures but
        // can't call, publish or subscribe as WampSharp channels can.
        var roles = new JObject { ["roles"] = new JObject { ["callee"] = new JObject() } };
        await SendAsync(new JArray(Hello, _realm, roles), cancellationToken).ConfigureAwait(false);
        await welcome.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RegisterAsync(IWampRpcOperation operation, CancellationToken cancellationToken)
    {
        var requestId = Interlocked.Increment(ref _lastRequestId);
        var registered = Expect(requestId);
        _registering[requestId] = operation;
        await SendAsync(new JArray(Register, requestId, new JObject(), operation.Procedure), cancellationToken)
            .ConfigureAwait(false);
        await registered.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Says GOODBYE and waits a little for the router's answer; a router that is gone is no error here.
    /// </summary>
    public async Task CloseAsync()
    {
        _closing = true;
        try
        {
            await SendAsync(new JArray(Goodbye, new JObject(), "wamp.close.system_shutdown"), CancellationToken.None)
                .ConfigureAwait(false);
            await _broken.Task.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        _socket.Abort();
        await _receiveLoop.ConfigureAwait(false);
        _socket.Dispose();
    }

    private Task<JArray> Expect(long requestId)
    {
        var reply = new TaskCompletionSource<JArray>(TaskCreationOptions.RunContinuationsAsynchronously);
        _requests[requestId] = reply;
        return reply.Task;
    }

    private async Task ReceiveLoopAsync()
    {
        var reason = "The router closed the connection.";
        try
        {
            while (await ReceiveAsync().ConfigureAwait(false) is { } message && Handle(message, ref reason))
            {
            }
        }
        catch (Exception exception)
        {
            reason = exception.Message;
        }

        foreach (var request in _requests.Values)
        {
            request.TrySetException(new WebSocketException("WAMP connection broken: " + reason));
        }

        _broken.TrySetResult(reason);
    }

    /// <summary>
    /// Returns false once the session has ended.
    /// </summary>
    private bool Handle(JArray message, ref string reason)
    {
        var id = message.Count > 1 && message[1].Type == JTokenType.Integer ? message[1].Value<long>() : 0;
        switch (message[0].Value<int>())
        {
            case Welcome:
                Complete(0, message);
                return true;
            case Abort:
                reason = message[2].ToString();
                Fail(0, new WampException(reason, new Dictionary<string, object?>()));
                return false;
            case Goodbye:
                reason = message[2].ToString();
                if (!_closing)
                {
                    Post(new JArray(Goodbye, new JObject(), "wamp.close.goodbye_and_out"));
                }

                return false;
            case Error:
                var errorUri = message[4].ToString();
                // The WampException keeps only the error URI. The router's details and arguments
                // are dropped, whereas WampSharp's exception carries them.
                Fail(message[2].Value<long>(), new WampException(errorUri, new Dictionary<string, object?>()));
                return true;
            case Registered:
                if (_registering.TryRemove(id, out var operation))
                {
                    _registrations[message[2].Value<long>()] = operation;
                }

                Complete(id, message);
                return true;
            case Invocation:
                Invoke(id, message);
                return true;
            case Interrupt:
                if (_invocations.TryGetValue(id, out var running))
                {
                    running.Invocation?.Cancel(new InterruptDetails());
                }

                return true;
            // Any other message type is ignored, including events and call results, since only the
            // callee side exists here.
            default:
                return true;
        }
    }

    private void Invoke(long requestId, JArray message)
    {
        if (!_registrations.TryGetValue(message[2].Value<long>(), out var operation))
        {
            Post(new JArray(Error, Invocation, requestId, new JObject(), "wamp.error.no_such_registration"));
            return;
        }

        var arguments = message.Count > 4 ? message[4].Children().ToArray() : [];
        var keywords = message.Count > 5
            ? ((JObject)message[5]).Properties().ToDictionary(property => property.Name, property => property.Value)
            : new Dictionary<string, JToken>();
        var callback = new Callback(this, requestId);
        _invocations[requestId] = callback;
        callback.Invocation = operation.Invoke(callback, _formatter, new InvocationDetails(), arguments, keywords);
    }

    private void Complete(long requestId, JArray message)
    {
        if (_requests.TryRemove(requestId, out var request))
        {
            request.TrySetResult(message);
        }
    }

    private void Fail(long requestId, Exception exception)
    {
        if (_requests.TryRemove(requestId, out var request))
        {
            request.TrySetException(exception);
        }
    }

    private async Task<JArray?> ReceiveAsync()
    {
        using var stream = new MemoryStream();
        var buffer = new byte[8192];
        WebSocketReceiveResult result;
        do
        {
            result = await _socket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            stream.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        stream.Position = 0;
        using var reader = new JsonTextReader(new StreamReader(stream)) { DateParseHandling = DateParseHandling.None };
        return JArray.Load(reader);
    }

    private async Task SendAsync(JArray message, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Sends without waiting; a message that can't be sent is lost with the connection, which
    /// ConnectionBroken reports.
    /// </summary>
    private async void Post(JArray message)
    {
        try
        {
            await SendAsync(message, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    private sealed class Callback(WampChannel channel, long requestId) : IWampRawRpcOperationRouterCallback
    {
        public IWampCancellableInvocation? Invocation { get; set; }

        public void Result<TMessage>(
            IWampFormatter<TMessage> formatter,
            ResultDetails details,
            TMessage[] arguments,
            IDictionary<string, TMessage>? argumentsKeywords)
        {
            Reply(new JArray(Yield, requestId, new JObject()), arguments, argumentsKeywords);
        }

        public void Error<TMessage>(
            IWampFormatter<TMessage> formatter,
            IDictionary<string, TMessage> details,
            string error,
            TMessage[] arguments,
            IDictionary<string, TMessage> argumentsKeywords)
        {
            Reply(new JArray(WampChannel.Error, WampChannel.Invocation, requestId, ToObject(details), error), arguments, argumentsKeywords);
        }

        private static JObject ToObject<TMessage>(IDictionary<string, TMessage> values) =>
            new(values.Select(pair => new JProperty(pair.Key, pair.Value)));

        private void Reply<TMessage>(JArray message, TMessage[] arguments, IDictionary<string, TMessage>? keywords)
        {
            message.Add(new JArray(arguments.Cast<object>().ToArray()));
            message.Add(ToObject(keywords ?? new Dictionary<string, TMessage>()));
            channel._invocations.TryRemove(requestId, out _);
            channel.Post(message);
        }
    }
}
