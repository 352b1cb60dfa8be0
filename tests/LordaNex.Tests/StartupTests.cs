/*
 * Runs each service with --check-config and checks its exit code and log output. The code is 0
 * when everything needed is present, 1 for Optima when SQL cannot be reached, and 2 for Enova when
 * the password variable is unset. Also checks that the Optima adapter refuses a wrong password.
 */
using LordaNex.Optima.Adapter;
using LordaNex.Sync.Contracts;

namespace LordaNex.Tests;

public class StartupTests
{
    [Fact]
    public void OptimaCheckConfig_PassesWithTheSqlStandInAndFailsWithoutIt()
    {
        var logs = Stack.TempDirectory();
        using (var sql = Stack.Sql())
        {
            Assert.Equal(0, Run(Stack.Service("optima", Stack.OptimaConfiguration(Stack.FreePort(), sql.Port, logs), logs, null, "--check-config")));
        }

        Assert.Contains("Konfiguracja, połączenie SQL i logowanie COM Optimy są poprawne.", File.ReadAllText(Path.Combine(logs, "test.out.log")));
        // A fresh free port has nothing listening on it, so the SQL check fails.
        Assert.Equal(1, Run(Stack.Service("optima", Stack.OptimaConfiguration(Stack.FreePort(), Stack.FreePort(), logs), logs, null, "--check-config")));
    }

    [Fact]
    public void EnovaCheckConfig_LoadsTheAdapterAndNeedsThePasswordVariable()
    {
        var logs = Stack.TempDirectory();
        var configuration = Stack.EnovaConfiguration(Stack.FreePort(), logs);

        Assert.Equal(0, Run(Stack.Service("enova", configuration, logs, Stack.EnovaEnvironment(Stack.FreePort()), "--check-config")));
        Assert.Contains("Konfiguracja i adapter Enovy są poprawne.", File.ReadAllText(Path.Combine(logs, "test.out.log")));
        // Without the environment the password variable is missing. This run logs to the same
        // directory as the first, so its error appears in test.err.log.
        Assert.Equal(2, Run(Stack.Service("enova", configuration, logs, null, "--check-config")));
        Assert.Contains("TEST_ENOVA_PASSWORD", File.ReadAllText(Path.Combine(logs, "test.err.log")));
    }

    [Fact]
    public void OptimaCheckConnection_RefusesAWrongPassword()
    {
        // Uses the stub installation directly, without a fake facade.
        using var adapter = new OptimaOrderAdapter(Stack.PathOf("stubs/erp/optima"));
        adapter.Initialize(new ErpAdapterConfiguration(new ErpConnectionOptions("DEMO", "ADMIN", "wrong", "-"), "RO", "1", OrderSaveMode.Buffer));

        var error = Assert.Throws<ErpOperationException>(adapter.CheckConnection);

        Assert.Equal("eu.lordanex.erp.connection_error", error.ErrorUri);
        Assert.Contains("'DEMO'", error.Message);
    }

    private static int Run(System.Diagnostics.Process service)
    {
        // Fails the test if the service has not exited within 60 seconds.
        Assert.True(service.WaitForExit(60_000));
        return service.ExitCode;
    }
}
