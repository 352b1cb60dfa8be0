/*
 * Holds the decoded arguments of one RPC call and converts keyword values on demand. Get returns
 * the default for a missing or null name, returns a value that is already of type T unchanged, and
 * otherwise converts it through a JToken, e.g. a JArray read as object?[].
 */
using Newtonsoft.Json.Linq;

namespace LordaNex.Sync.Service.Rpc;

public sealed class RpcInvocation
{
	private readonly IReadOnlyDictionary<string, object?> _keywordArguments;

	public RpcInvocation(object?[] positionalArguments, IReadOnlyDictionary<string, object?> keywordArguments)
	{
		PositionalArguments = positionalArguments;
		_keywordArguments = keywordArguments;
	}

	public object?[] PositionalArguments { get; }

	public IReadOnlyDictionary<string, object?> KeywordArguments => _keywordArguments;

	public bool Contains(string name) => _keywordArguments.ContainsKey(name);

	public T? Get<T>(string name, T? defaultValue = default)
	{
		if (!_keywordArguments.TryGetValue(name, out object? value) || value is null)
		{
			return defaultValue;
		}

		if (value is T casted)
		{
			return casted;
		}

		JToken token = value as JToken ?? JToken.FromObject(value);
		return token.ToObject<T>();
	}
}
