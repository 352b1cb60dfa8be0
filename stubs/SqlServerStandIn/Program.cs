// Stand-in for SQL Server (see TdsServer.cs). Arguments: [port, default 14330] [SQLite file, default
// lordanex.db beside this program, created from seed.sql when missing].
using SqlServerStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 14330;
var database = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "lordanex.db"));
using var server = new TdsServer(port, database, Path.Combine(AppContext.BaseDirectory, "seed.sql"));
server.Start();
Console.WriteLine($"SQL Server stand-in: 127.0.0.1:{server.Port}, SQLite '{database}'.");
Thread.Sleep(Timeout.Infinite);
