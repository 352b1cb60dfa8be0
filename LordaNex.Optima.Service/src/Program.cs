/*
 * Runs the Optima sync service from the command line, with "optima.json" as the default
 * configuration file. It loads and resolves settings, starts Sentry and initializes the Optima
 * adapter. It then either checks the SQL and COM connections once or runs the sync loop until
 * Ctrl+C or process exit cancels the shared token. Exit codes are 0 for success, 2 for
 * configuration errors and 1 for any other failure, which is also reported to Sentry.
 */
using LordaNex.Optima.Adapter;
using LordaNex.Optima.Service.Configuration;
using LordaNex.Sync.Contracts;
using LordaNex.Sync.Service;
using LordaNex.Sync.Service.Diagnostics;
using LordaNex.Sync.Service.Sql;

namespace LordaNex.Optima.Service;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Declared outside the try so the finally block can dispose whatever was created before a
        // failure; either stays null if the failure came earlier.
        IDisposable? sentry = null;
        IErpOrderAdapter? adapter = null;
        var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Setting Cancel keeps the process from being killed immediately, so the token
            // cancellation lets the running service stop and the finally block dispose resources.
            eventArgs.Cancel = true;
            cancellation.Cancel();
        };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => cancellation.Cancel();

        try
        {
            var command = ServiceCommandLine.Parse(args, "optima.json");
            ConsoleLogger.Configure(command.VerboseLogging);

            var settings = OptimaServiceSettings.Load(command.ConfigurationPath);
            var runtime = settings.ResolveRuntimeSettings(command.VerboseLogging);
            var version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "unknown";
            sentry = SentryBootstrap.Initialize(
                settings.Sentry.Dsn,
                settings.Portal,
                "optima",
                version,
                command.ConfigurationPath,
                command.VerboseLogging);

            adapter = new OptimaOrderAdapter(runtime.InstallationPath);
            var information = adapter.Initialize(runtime.AdapterConfiguration);
            Console.WriteLine($"Załadowano {information.ErpName} {information.ErpVersion} z '{runtime.InstallationPath}'.");
            Console.WriteLine($"Firma/baza: {information.DatabaseName}; portal WAMP: {settings.Portal}.");

            // Check mode reuses the already initialized adapter, tests SQL and the adapter
            // connection, and exits with 0 without starting the WAMP service.
            if (command.CheckConfigurationOnly)
            {
                var sql = new SqlRawHandler(runtime.SqlConnectionString, runtime.SqlCommandTimeoutSeconds);
                await sql.CheckConnectionAsync(cancellation.Token).ConfigureAwait(false);
                adapter.CheckConnection();
                Console.WriteLine("Konfiguracja, połączenie SQL i logowanie COM Optimy są poprawne.");
                return 0;
            }

            var serviceOptions = new SyncServiceOptions(
                ServiceName: "LordaNex Optima Sync",
                ServiceVersion: version,
                RuntimeLabel: "Optima path",
                RuntimePath: runtime.InstallationPath,
                Portal: settings.Portal,
                WampServerUrl: settings.Wamp.ServerUrl,
                ReconnectDelaySeconds: settings.Wamp.ReconnectDelaySeconds,
                SqlConnectionString: runtime.SqlConnectionString,
                SqlCommandTimeoutSeconds: runtime.SqlCommandTimeoutSeconds,
                LogDirectory: runtime.LogDirectory,
                LogPrefix: runtime.LogPrefix);
            await SyncServiceRunner.RunAsync(
                    serviceOptions,
                    adapter,
                    runtime.AdapterConfiguration,
                    information,
                    cancellation.Token)
                .ConfigureAwait(false);
            Console.WriteLine("LordaNex Optima Sync zatrzymany.");
            return 0;
        }
        catch (ServiceConfigurationException exception)
        {
            // Configuration problems print only the message and return 2, without a stack trace or
            // Sentry report.
            Console.Error.WriteLine($"Błąd konfiguracji: {exception.Message}");
            return 2;
        }
        catch (Exception exception)
        {
            // Unexpected errors print the full exception including the stack trace before being
            // sent to Sentry.
            Console.Error.WriteLine($"Błąd krytyczny: {exception}");
            await SentryReporter.CaptureAsync(exception).ConfigureAwait(false);
            return 1;
        }
        finally
        {
            // The adapter is released before the Sentry handle, the reverse of their creation
            // order.
            adapter?.Dispose();
            sentry?.Dispose();
        }
    }
}
