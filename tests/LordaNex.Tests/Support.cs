using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using SqlServerStandIn;

namespace LordaNex.Tests;

/// <summary>
/// Starts what a service needs, as a user does: the WAMP router, the SQL Server stand-in and the
/// service itself from its own build output, with its output in the log files get_log reads.
/// </summary>
internal static class Stack
{
    /// <summary>
    /// Found by walking up from the test output directory to the first directory holding
    /// LordaNex.slnx.
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    public static string PathOf(string relative) => Path.Combine(Root, relative);

    /// <summary>
    /// Every call creates a new, uniquely named directory.
    /// </summary>
    public static string TempDirectory() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lordanex-" + Guid.NewGuid())).FullName;

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port. The listener is then stopped so the port can
        // be handed to another process.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static Process Router(int port)
    {
        var router = Process.Start(new ProcessStartInfo("node", [PathOf("stubs/wamp-router/router.js"), port.ToString()]) { RedirectStandardOutput = true })!;
        // Reading one line waits until the router prints something, so callers do not connect
        // before then.
        router.StandardOutput.ReadLine();
        return router;
    }

    public static TdsServer Sql()
    {
        // Port 0 lets the server pick its own port, which is read back through Port. Each server
        // gets a new database file seeded from seed.sql.
        var server = new TdsServer(0, Path.Combine(TempDirectory(), "test.db"), PathOf("stubs/SqlServerStandIn/seed.sql"));
        server.Start();
        return server;
    }

    /// <summary>
    /// Encryption is off and the connect timeout is three seconds, so a check against a port with
    /// no server fails quickly.
    /// </summary>
    public static string SqlConnectionString(int port) => $"Server=127.0.0.1,{port};Database=test;User ID=sa;Password=x;Encrypt=False;Connect Timeout=3";

    public static (int Code, JObject Answer) Call(int routerPort, string procedure, object? keywords = null)
    {
        // The script gets the router URL, the fixed name lordanex, the procedure and the keywords
        // serialised as a JSON object, which is empty when none are given.
        var call = Process.Start(new ProcessStartInfo(
            "node",
            [PathOf("stubs/wamp-router/call.js"), $"ws://127.0.0.1:{routerPort}/ws", "lordanex", procedure, JObject.FromObject(keywords ?? new { }).ToString()])
        {
            RedirectStandardOutput = true,
        })!;
        // Output is read to the end before waiting, so a full pipe cannot stall the script while
        // the test waits for it to exit.
        var output = call.StandardOutput.ReadToEnd();
        call.WaitForExit();
        // The script's entire stdout must parse as one JSON object.
        return (call.ExitCode, JObject.Parse(output));
    }

    /// <summary>
    /// Calls until the service has registered its operations.
    /// </summary>
    public static void WaitForRegistration(int routerPort, string procedure = "eu.lordanex.sync.get_version")
    {
        // Stops at the first successful call. Each failed attempt is followed by a 200 ms pause,
        // and the 101st failed call fails the test.
        for (var attempt = 0; Call(routerPort, procedure).Code != 0; attempt++)
        {
            Assert.True(attempt < 100, $"{procedure} was not registered on the router.");
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Runs a service from its own build output with a configuration file written for the test; its
    /// stdout and stderr go to {logDirectory}/test.out.log and test.err.log, as the service wrapper does.
    /// </summary>
    public static Process Service(string service, string configuration, string logDirectory, IDictionary<string, string>? environment = null, params string[] arguments)
    {
        // {0} is filled with the test assembly's build configuration, so the service runs from the
        // matching build.
        var project = service == "optima" ? "LordaNex.Optima.Service/bin/{0}/net10.0/LordaNex.Optima.Service.dll" : "LordaNex.Enova.Service/bin/{0}/net10.0/LordaNex.Enova.Service.dll";
        var build = typeof(Stack).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        var configurationPath = Path.Combine(logDirectory, service + ".json");
        File.WriteAllText(configurationPath, configuration);
        // bash execs dotnet with the dll and arguments taken from "$@", with "service" as $0.
        // Output is appended, so several runs into one log directory accumulate in the same files.
        var start = new ProcessStartInfo("bash", ["-c", "exec dotnet \"$@\" >> \"$LOG.out.log\" 2>> \"$LOG.err.log\"", "service", PathOf(string.Format(project, build)), "--config", configurationPath, .. arguments]);
        // LOG is the shared prefix of both log file names.
        start.Environment["LOG"] = Path.Combine(logDirectory, "test");
        // Extra variables are added to the inherited environment; nothing is added when the
        // argument is null.
        foreach (var pair in environment ?? new Dictionary<string, string>())
        {
            start.Environment[pair.Key] = pair.Value;
        }

        return Process.Start(start)!;
    }

    /// <summary>
    /// $$ makes single braces literal JSON and {{ }} the interpolation holes. logPrefix test
    /// matches the LOG name used by Service.
    /// </summary>
    public static string OptimaConfiguration(int routerPort, int sqlPort, string logDirectory) => $$"""
        {
          "portal": "lordanex",
          "wamp": { "serverUrl": "ws://127.0.0.1:{{routerPort}}/ws", "reconnectDelaySeconds": 1 },
          "optima": { "installationPath": "{{PathOf("stubs/erp/optima")}}", "database": "DEMO", "operator": "ADMIN", "password": "optima-demo", "documentDefinition": "RO", "defaultWarehouseId": 1 },
          "sql": { "connectionString": "{{SqlConnectionString(sqlPort)}}" },
          "diagnostics": { "logDirectory": "{{logDirectory}}", "logPrefix": "test" }
        }
        """;

    public static string EnovaConfiguration(int routerPort, string logDirectory) => $$"""
        {
          "portal": "lordanex",
          "wamp": { "serverUrl": "ws://127.0.0.1:{{routerPort}}/ws", "reconnectDelaySeconds": 1 },
          "enova": { "installationPath": "{{PathOf("stubs/erp/enova")}}", "database": "DEMO", "operator": "Administrator", "passwordEnvironmentVariable": "TEST_ENOVA_PASSWORD", "defaultWarehouseCode": "MAG" },
          "sql": { "connectionStringEnvironmentVariable": "TEST_SQL_CONNECTION" },
          "diagnostics": { "logDirectory": "{{logDirectory}}", "logPrefix": "test" }
        }
        """;

    /// <summary>
    /// The variable names match those in EnovaConfiguration. The password can be overridden per
    /// call.
    /// </summary>
    public static Dictionary<string, string> EnovaEnvironment(int sqlPort, string password = "enova-demo") => new()
    {
        ["TEST_ENOVA_PASSWORD"] = password,
        ["TEST_SQL_CONNECTION"] = SqlConnectionString(sqlPort),
    };

    /// <summary>
    /// Strips a trailing slash before taking the parent directory.
    /// </summary>
    private static string FindRoot(string directory) =>
        File.Exists(Path.Combine(directory, "LordaNex.slnx")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/'))!);
}
