/*
 * Checks how DelegateRpcOperation turns handler outcomes into WAMP results and errors, using a
 * callback that records what it receives. Also checks that EnovaAdapterLoader names what it cannot
 * find. Invoke runs an operation with the keyword n = 41 and returns a task that completes once
 * the callback receives either a result or an error.
 */
using LordaNex.Sync.Service.Rpc;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Serialization;
using WampSharp.V2.Core.Contracts;
using WampSharp.V2.Rpc;

namespace LordaNex.Tests;

public class DelegateRpcOperationTests
{
    [Fact]
    public async Task TurnsHandlerFailuresIntoWampErrors()
    {
        // An error made by WampErrorFactory keeps its URI and details, and its text is added to
        // the keywords under message.
        var refused = await Invoke((_, _) => throw WampErrorFactory.Create("eu.lordanex.sql_error", "Zły.", new Dictionary<string, object?> { ["code"] = 7 }));
        var canceled = await Invoke((_, _) => throw new OperationCanceledException());
        // Any other exception becomes wamp.error.internal_error with no keywords, so the text
        // "bug" is not passed to the caller.
        var failed = await Invoke((_, _) => throw new InvalidOperationException("bug"));
        // 41 from the keywords plus one gives the 42 checked below.
        var answered = await Invoke((invocation, _) => Task.FromResult<object?>(invocation.Get<int>("n") + 1));

        Assert.Equal("eu.lordanex.sql_error", refused.ErrorUri);
        Assert.Equal(JObject.Parse("""{ "code": 7, "message": "Zły." }"""), refused.Keywords);
        Assert.Equal("wamp.error.canceled", canceled.ErrorUri);
        Assert.Equal("wamp.error.internal_error", failed.ErrorUri);
        Assert.Empty(failed.Keywords);
        Assert.Equal((null, 42), (answered.ErrorUri, (int)answered.Answer!));
    }

    private static Task<Callback> Invoke(Func<RpcInvocation, CancellationToken, Task<object?>> handler)
    {
        var callback = new Callback();
        // No positional arguments are given, only keywords, so handlers read their values by name.
        new DelegateRpcOperation("test", handler).Invoke(callback, new JsonFormatter(), new InvocationDetails(), [], new Dictionary<string, JToken> { ["n"] = 41 });
        return callback.Done.Task;
    }

    private sealed class Callback : IWampRawRpcOperationRouterCallback
    {
        public TaskCompletionSource<Callback> Done { get; } = new();

        public string? ErrorUri { get; private set; }

        public JObject Keywords { get; private set; } = [];

        public JToken? Answer { get; private set; }

        public void Result<TMessage>(IWampFormatter<TMessage> formatter, ResultDetails details, TMessage[] arguments, IDictionary<string, TMessage>? argumentsKeywords)
        {
            // The operation's answer is taken from the first positional argument.
            Answer = arguments[0] as JToken;
            Done.SetResult(this);
        }

        public void Error<TMessage>(IWampFormatter<TMessage> formatter, IDictionary<string, TMessage> details, string error, TMessage[] arguments, IDictionary<string, TMessage> argumentsKeywords)
        {
            ErrorUri = error;
            Keywords = new JObject(argumentsKeywords.Select(pair => new JProperty(pair.Key, pair.Value)));
            Done.SetResult(this);
        }
    }
}

public class EnovaAdapterLoaderTests
{
    [Fact]
    public void NamesWhatIsMissing()
    {
        var empty = Stack.TempDirectory();
        var adapter = typeof(LordaNex.Sync.Contracts.OrderValidator).Assembly.Location;

        // A missing installation directory fails before any file is looked for.
        Assert.Throws<DirectoryNotFoundException>(() => new LordaNex.Enova.Service.Runtime.EnovaAdapterLoader(Path.Combine(empty, "nope"), adapter));
        var missing = Assert.Throws<FileNotFoundException>(() => new LordaNex.Enova.Service.Runtime.EnovaAdapterLoader(empty, adapter));
        // An existing but empty directory fails with a message ending in the list of required
        // Soneta assemblies.
        Assert.EndsWith("Soneta.Start.dll, Soneta.Business.dll, Soneta.Handel.dll, Soneta.CRM.dll", missing.Message);
        using var loader = new LordaNex.Enova.Service.Runtime.EnovaAdapterLoader(Stack.PathOf("stubs/erp/enova"), adapter);
        // The contracts assembly is passed as the adapter, and the message refusing it names
        // IErpOrderAdapter.
        Assert.Contains("IErpOrderAdapter", Assert.Throws<InvalidOperationException>(loader.Load).Message);
    }
}
