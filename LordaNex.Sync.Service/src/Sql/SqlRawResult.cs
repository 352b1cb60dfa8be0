/*
 * Defines the JSON shape of a raw SQL result: all result sets, the first set as recordset (omitted
 * when null), an output map that SqlRawHandler leaves empty, and the rows-affected counts.
 */
using Newtonsoft.Json;

namespace LordaNex.Sync.Service.Sql;

public sealed class SqlRawResult
{
	[JsonProperty("recordset", NullValueHandling = NullValueHandling.Ignore)]
	public IReadOnlyList<IReadOnlyDictionary<string, object?>>? Recordset { get; init; }

	[JsonProperty("recordsets")]
	public IReadOnlyList<IReadOnlyList<IReadOnlyDictionary<string, object?>>> Recordsets { get; init; } =
		Array.Empty<IReadOnlyList<IReadOnlyDictionary<string, object?>>>();

	[JsonProperty("output")]
	public IReadOnlyDictionary<string, object?> Output { get; init; } = new Dictionary<string, object?>();

	[JsonProperty("rowsAffected")]
	public IReadOnlyList<int> RowsAffected { get; init; } = Array.Empty<int>();
}
