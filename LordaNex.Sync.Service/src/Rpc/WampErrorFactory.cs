using WampSharp.V2.Core.Contracts;

namespace LordaNex.Sync.Service.Rpc;

public static class WampErrorFactory
{
	/// <summary>
	/// DelegateRpcOperation sends only the details, as keyword arguments, so the message goes
	/// there too, under "message".
	/// </summary>
	public static WampException Create(
		string errorUri,
		string message,
		IReadOnlyDictionary<string, object?>? details = null)
	{
		var keywords = new Dictionary<string, object?>(StringComparer.Ordinal);
		foreach (var pair in details ?? new Dictionary<string, object?>())
		{
			keywords[pair.Key] = pair.Value;
		}

		keywords["message"] = message;
		return new WampException(errorUri, keywords, message);
	}
}
