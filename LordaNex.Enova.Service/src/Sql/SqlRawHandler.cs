/*
 * Runs SQL text taken from an RPC call against SQL Server. The System.Data.SqlClient connection
 * type is found by reflection when the handler is built. HandleAsync binds the "params" array
 * positionally as @1, @2 and so on, then reads every result set that has columns into a list of
 * case-insensitive row dictionaries. It returns them in a SqlRawResult together with the
 * affected-row count. Provider errors and timeouts are rethrown as WAMP errors with the URI
 * eu.lordanex.sql_error.
 */
using System.Data.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LordaNex.Sync.Service.Rpc;

namespace LordaNex.Enova.Service.Sql;

public sealed class SqlRawHandler
{
    private readonly string _connectionString;
    private readonly int _commandTimeoutSeconds;
    private readonly Type _connectionType;

    public SqlRawHandler(string connectionString, int commandTimeoutSeconds)
    {
        // Assigning the string to a builder parses it, so a malformed connection string throws
        // here instead of on the first query.
        _ = new DbConnectionStringBuilder { ConnectionString = connectionString };
        _connectionString = connectionString;
        _commandTimeoutSeconds = commandTimeoutSeconds;
        // Type.GetType with throwOnError true throws when the provider assembly cannot be loaded,
        // so construction fails early.
        _connectionType = ResolveConnectionType();
    }

    public async Task<object?> HandleAsync(RpcInvocation invocation, CancellationToken cancellationToken)
    {
        var query = invocation.Get<string>("query");
        if (string.IsNullOrWhiteSpace(query))
            throw WampErrorFactory.Create("eu.lordanex.sql_error", "Pole query jest wymagane.");

        // A missing or null "params" value both become an empty array, so no parameters are bound.
        var parameters = invocation.Get("params", Array.Empty<object?>()) ?? Array.Empty<object?>();

        try
        {
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            command.CommandText = query;
            command.CommandTimeout = _commandTimeoutSeconds;

            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = command.CreateParameter();
                // Names are 1-based: params [5, "x"] bind @1 = 5 and @2 = "x".
                parameter.ParameterName = $"@{i + 1}";
                parameter.Value = NormalizeParameter(parameters[i]);
                command.Parameters.Add(parameter);
            }

            var rowsAffected = new List<int>();
            var recordsets = new List<IReadOnlyList<IReadOnlyDictionary<string, object?>>>();

            await using var reader = await command
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);

            do
            {
                // Result sets without columns, such as those from UPDATE statements, add no entry
                // to recordsets. The continue still evaluates the NextResultAsync condition.
                if (reader.FieldCount == 0)
                    continue;

                var rows = new List<IReadOnlyDictionary<string, object?>>();

                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        var name = reader.GetName(i);
                        // A repeated column name gets its 1-based ordinal appended. For example,
                        // columns Id, Name, ID become Id, Name, ID_3, because names are compared
                        // ignoring case.
                        if (row.ContainsKey(name))
                            name = $"{name}_{i + 1}";

                        row[name] = await reader.IsDBNullAsync(i, cancellationToken).ConfigureAwait(false)
                            ? null
                            : NormalizeResultValue(reader.GetValue(i));
                    }

                    rows.Add(row);
                }

                recordsets.Add(rows);
            }
            while (await reader.NextResultAsync(cancellationToken).ConfigureAwait(false));

            // This is read only after all results are consumed, so it yields one total. A negative
            // value means no count was reported, and the list then stays empty.
            if (reader.RecordsAffected >= 0)
                rowsAffected.Add(reader.RecordsAffected);

            return new SqlRawResult
            {
                Recordsets = recordsets,
                Recordset = recordsets.FirstOrDefault(),
                Output = new Dictionary<string, object?>(),
                RowsAffected = rowsAffected
            };
        }
        catch (DbException exception)
        {
            // The provider-specific Number property is read by reflection when the exception type
            // has it; otherwise ErrorCode is used. The value is sent to the caller as "code".
            var number = exception.GetType().GetProperty("Number")?.GetValue(exception) ?? exception.ErrorCode;
            Console.Error.WriteLine($"Błąd SQL {number}: {exception.Message}");

            throw WampErrorFactory.Create(
                "eu.lordanex.sql_error",
                exception.Message,
                new Dictionary<string, object?> { ["code"] = number });
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This filter only catches cancellation the caller did not request, which is reported
            // as a query timeout; cancellation through the caller's token propagates unchanged.
            throw WampErrorFactory.Create("eu.lordanex.sql_error", "Przekroczono czas wykonania zapytania SQL.");
        }
    }

    private DbConnection CreateConnection() => (DbConnection)(
        Activator.CreateInstance(_connectionType, _connectionString) ??
        throw new InvalidOperationException("Nie można utworzyć połączenia SQL."));

    private static Type ResolveConnectionType() =>
        Type.GetType("System.Data.SqlClient.SqlConnection, System.Data.SqlClient", true) ??
        throw new InvalidOperationException("Nie znaleziono dostawcy System.Data.SqlClient.");

    private static object NormalizeParameter(object? value)
    {
        // Parameters deserialized from JSON may arrive as JValue and are unwrapped to their CLR
        // value. Null becomes DBNull so the parameter is sent as SQL NULL.
        if (value is JValue jValue)
            value = jValue.Value;

        return value ?? DBNull.Value;
    }

    /// <summary>
    /// Byte arrays become {"type":"Buffer","data":[...]} with each byte widened to int, e.g. bytes
    /// 0x01 0xFF give data [1, 255]; other values pass through unchanged.
    /// </summary>
    private static object? NormalizeResultValue(object? value) => value switch
    {
        byte[] buffer => new Dictionary<string, object?>
        {
            ["type"] = "Buffer",
            ["data"] = buffer.Select(item => (int)item).ToArray()
        },
        _ => value
    };
}

/// <summary>
/// Serialized by Newtonsoft.Json using the camelCase names set in the JsonProperty attributes.
/// </summary>
public sealed class SqlRawResult
{
    [JsonProperty("recordset", NullValueHandling = NullValueHandling.Ignore)]
    public IReadOnlyList<IReadOnlyDictionary<string, object?>>? Recordset { get; init; }

    [JsonProperty("recordsets")]
    public IReadOnlyList<IReadOnlyList<IReadOnlyDictionary<string, object?>>> Recordsets { get; init; } = Array.Empty<IReadOnlyList<IReadOnlyDictionary<string, object?>>>();

    [JsonProperty("output")]
    public IReadOnlyDictionary<string, object?> Output { get; init; } = new Dictionary<string, object?>();

    [JsonProperty("rowsAffected")]
    public IReadOnlyList<int> RowsAffected { get; init; } = Array.Empty<int>();
}
