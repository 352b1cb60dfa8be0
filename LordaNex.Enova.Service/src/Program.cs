/*
 * Starts the Enova sync service. It reads the command line, loads settings, starts Sentry, loads
 * the Enova adapter from the installation folder and prepares the SQL handler. It then either
 * exits after a configuration check or registers six RPC operations with a WAMP client and runs
 * that client. Ctrl+C and process exit both cancel one shared token. Exit codes are 0 for success,
 * 2 for a configuration error and 1 for any other failure.
 */
using LordaNex.Enova.Service.Configuration;
using LordaNex.Enova.Service.Runtime;
using LordaNex.Enova.Service.Sql;
using LordaNex.Sync.Service.Diagnostics;
using LordaNex.Sync.Service.Orders;
using LordaNex.Sync.Service.Rpc;

namespace LordaNex.Enova.Service;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Setting Cancel turns Ctrl+C into a cooperative stop, so RunAsync can return and the
            // using declarations still dispose the adapter loader and Sentry.
            eventArgs.Cancel = true;
            cancellation.Cancel();
        };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => cancellation.Cancel();

        try
        {
            var options = CommandLineOptions.Parse(args);
            var settings = ServiceSettings.Load(options.ConfigurationPath);
            var runtimeSettings = settings.ResolveRuntimeSettings();
            var version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "unknown";
            // The handle may be null when no DSN is set, and a using declaration accepts that.
            using var sentry = SentryBootstrap.Initialize(
                settings.Sentry.Dsn, settings.Portal, "enova", version, options.ConfigurationPath, false);

            // The loader stays alive until Main returns, so the adapter it loaded remains usable
            // while the client runs.
            using var adapterLoader = new EnovaAdapterLoader(runtimeSettings.EnovaInstallationPath);
            var adapter = adapterLoader.Load();
            var adapterInfo = adapter.Initialize(runtimeSettings.EnovaConfiguration);

            var sqlHandler = new SqlRawHandler(
                runtimeSettings.SqlConnectionString,
                runtimeSettings.SqlCommandTimeoutSeconds);

            Console.WriteLine($"Załadowano Enovę {adapterInfo.ErpVersion} z '{runtimeSettings.EnovaInstallationPath}'.");
            Console.WriteLine($"Baza: {adapterInfo.DatabaseName}; portal WAMP: {settings.Portal}.");

            // Check mode returns after the adapter is initialised, before any handler or WAMP
            // client is built.
            if (options.CheckConfigurationOnly)
            {
                Console.WriteLine("Konfiguracja i adapter Enovy są poprawne.");
                return 0;
            }

            var orders = new PlaceOrderHandler(adapter, runtimeSettings.EnovaConfiguration);
            var diagnostics = new DiagnosticsHandler(
                "LordaNex Enova Sync",
                version,
                "Enova path",
                runtimeSettings.EnovaInstallationPath,
                adapterInfo,
                runtimeSettings.LogDirectory,
                runtimeSettings.LogPrefix);

            // Each procedure URI is bound to one handler method, and callers invoke the operation
            // by that name.
            var operations = new[]
            {
                new DelegateRpcOperation("eu.lordanex.place_order", orders.HandleAsync),
                new DelegateRpcOperation("eu.lordanex.sql_raw", sqlHandler.HandleAsync),
                new DelegateRpcOperation("eu.lordanex.sync.get_version", diagnostics.GetVersionAsync),
                new DelegateRpcOperation("eu.lordanex.sync.get_info", diagnostics.GetInfoAsync),
                new DelegateRpcOperation("eu.lordanex.sync.get_log", diagnostics.GetLogAsync),
                new DelegateRpcOperation("eu.lordanex.sync.get_error_log", diagnostics.GetErrorLogAsync)
            };

            var client = new WampServiceClient(
                settings.Wamp.ServerUrl,
                settings.Portal,
                TimeSpan.FromSeconds(settings.Wamp.ReconnectDelaySeconds),
                operations);
            await client.RunAsync(cancellation.Token).ConfigureAwait(false);
            Console.WriteLine("LordaNex Enova Sync zatrzymany.");
            return 0;
        }
        catch (ConfigurationException exception)
        {
            // Configuration errors print only the message, while other failures print the whole
            // exception with its stack trace.
            Console.Error.WriteLine("Błąd konfiguracji: " + exception.Message);
            return 2;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"Błąd krytyczny: {exception}");
            return 1;
        }
    }
}
