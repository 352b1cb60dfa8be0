/*
 * Runs WampServiceClient against a real router. Its operations answer through the router, and
 * errors keep their URI and details. After the router is killed and restarted on the same port,
 * the client registers again without being restarted itself. Cancelling the token then ends
 * RunAsync.
 */
using LordaNex.Sync.Service.Rpc;

namespace LordaNex.Tests;

public class WampTests
{
    [Fact]
    public async Task RegisteredOperationsAnswerThroughTheRouterAndComeBackAfterItRestarts()
    {
        var port = Stack.FreePort();
        var router = Stack.Router(port);
        var operations = new[]
        {
            new DelegateRpcOperation("test.echo", (invocation, _) => Task.FromResult<object?>(invocation.Get<string>("text"))),
            new DelegateRpcOperation("test.fail", (_, _) => throw WampErrorFactory.Create("test.failed", "Nie.", new Dictionary<string, object?> { ["line"] = 2 })),
        };
        using var cancellation = new CancellationTokenSource();
        // RunAsync keeps running in the background until the token is cancelled.
        var client = new WampServiceClient($"ws://127.0.0.1:{port}/ws", "lordanex", TimeSpan.FromSeconds(1), operations).RunAsync(cancellation.Token);
        Stack.WaitForRegistration(port, "test.echo");

        var (resultCode, result) = Stack.Call(port, "test.echo", new { text = "tak" });
        var (errorCode, error) = Stack.Call(port, "test.fail");
        router.Kill();
        // Waits for the old process to exit so its port is free before the new router starts on
        // it.
        router.WaitForExit();
        router = Stack.Router(port);
        // This succeeds only once the client has reconnected and registered test.echo on the new
        // router.
        Stack.WaitForRegistration(port, "test.echo");
        cancellation.Cancel();
        // Caps the wait for the client to stop at ten seconds.
        await client.WaitAsync(TimeSpan.FromSeconds(10));
        router.Kill();

        Assert.Equal((0, "tak"), (resultCode, (string)result["args"]![0]!));
        Assert.Equal((1, "test.failed"), (errorCode, (string)error["error"]!));
        Assert.Equal(2, (int)error["kwargs"]!["line"]!);
        Assert.Equal("Nie.", (string)error["kwargs"]!["message"]!);
    }
}
