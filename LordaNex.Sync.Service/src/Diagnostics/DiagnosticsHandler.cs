/*
 * Answers the diagnostic calls from values fixed at construction. The version call returns the
 * service name and version. The info call adds the runtime path under a configurable key, plus the
 * adapter's details. The two log calls return the whole text of the output log or the error log.
 * Every call builds a new dictionary.
 */
using LordaNex.Sync.Contracts;
using LordaNex.Sync.Service.Rpc;

namespace LordaNex.Sync.Service.Diagnostics;

/// <summary>
/// Answers eu.lordanex.sync.get_version, get_info, get_log and get_error_log.
/// </summary>
public sealed class DiagnosticsHandler
{
	private readonly string _serviceName;
	private readonly string _serviceVersion;
	private readonly string _runtimeLabel;
	private readonly string _runtimePath;
	private readonly ErpAdapterInfo _adapterInfo;
	private readonly string _logDirectory;
	private readonly string _logPrefix;

	public DiagnosticsHandler(
		string serviceName,
		string serviceVersion,
		string runtimeLabel,
		string runtimePath,
		ErpAdapterInfo adapterInfo,
		string logDirectory,
		string logPrefix)
	{
		_serviceName = serviceName;
		_serviceVersion = serviceVersion;
		_runtimeLabel = runtimeLabel;
		_runtimePath = runtimePath;
		_adapterInfo = adapterInfo;
		_logDirectory = logDirectory;
		_logPrefix = logPrefix;
	}

	public Task<object?> GetVersionAsync(RpcInvocation invocation, CancellationToken cancellationToken) =>
		Task.FromResult<object?>(Version());

	public Task<object?> GetInfoAsync(RpcInvocation invocation, CancellationToken cancellationToken)
	{
		var info = Version();
		// The key is the runtime label itself, so the name of this entry depends on configuration.
		info[_runtimeLabel] = _runtimePath;
		info["adapterVersion"] = _adapterInfo.AdapterVersion;
		info["erp"] = _adapterInfo.ErpName;
		info["erpVersion"] = _adapterInfo.ErpVersion;
		info["database"] = _adapterInfo.DatabaseName;
		info["capabilities"] = _adapterInfo.Capabilities;
		info["details"] = _adapterInfo.Details;
		return Task.FromResult<object?>(info);
	}

	public Task<object?> GetLogAsync(RpcInvocation invocation, CancellationToken cancellationToken) =>
		ReadLogAsync(".out.log", cancellationToken);

	public Task<object?> GetErrorLogAsync(RpcInvocation invocation, CancellationToken cancellationToken) =>
		ReadLogAsync(".err.log", cancellationToken);

	private Dictionary<string, object?> Version() => new(StringComparer.Ordinal)
	{
		["service"] = _serviceName,
		["version"] = _serviceVersion,
	};

	/// <summary>
	/// The service wrapper keeps the file open for writing, so it is shared for reading and writing.
	/// </summary>
	private async Task<object?> ReadLogAsync(string suffix, CancellationToken cancellationToken)
	{
		string path = Path.Combine(_logDirectory, _logPrefix + suffix);
		// A log file that does not exist yet gives an empty string rather than an error.
		if (!File.Exists(path))
		{
			return string.Empty;
		}

		// FileShare.Delete also lets the file be deleted or renamed while it is being read.
		await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		using var reader = new StreamReader(stream);
		// The whole file is read into memory in one string, and the token can stop the read.
		return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
	}
}
