namespace LordaNex.Sync.Service.Diagnostics;

/// <summary>
/// Writes to the console, errors to stderr; the service wrapper turns both into the log files.
/// </summary>
public static class ConsoleLogger
{
	private static bool _verbose;

	public static void Configure(bool verbose) => _verbose = verbose;

	public static void Info(string message) => Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}");

	public static void Verbose(string message)
	{
		if (_verbose)
		{
			Info("[verbose] " + message);
		}
	}

	public static void Error(string message, Exception? exception = null) =>
		Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{(exception is null ? string.Empty : Environment.NewLine + exception)}");
}
