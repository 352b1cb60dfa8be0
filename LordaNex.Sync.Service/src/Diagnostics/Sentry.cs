using Sentry;

namespace LordaNex.Sync.Service.Diagnostics;

public static class SentryBootstrap
{
	/// <summary>
	/// Returns the handle that flushes and ends the SDK, or null when no DSN is configured.
	/// </summary>
	public static IDisposable? Initialize(
		string? dsn,
		string portal,
		string erp,
		string version,
		string configurationPath,
		bool verbose)
	{
		if (string.IsNullOrWhiteSpace(dsn))
		{
			return null;
		}

		IDisposable sentry = SentrySdk.Init(options =>
		{
			options.Dsn = dsn;
			options.Release = version;
			options.Debug = verbose;
		});
		SentrySdk.ConfigureScope(scope =>
		{
			scope.SetTag("portal", portal);
			scope.SetTag("erp", erp);
			scope.SetExtra("configurationPath", configurationPath);
		});
		return sentry;
	}
}

public static class SentryReporter
{
	/// <summary>
	/// Sends nothing while the SDK is not started (no DSN).
	/// </summary>
	public static async Task CaptureAsync(Exception exception, Action<Scope>? configureScope = null)
	{
		if (!SentrySdk.IsEnabled)
		{
			return;
		}

		SentrySdk.CaptureException(exception, scope => configureScope?.Invoke(scope));
		await SentrySdk.FlushAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
	}
}
