/*
 * Runs a caller-supplied SQL text with positional parameters against SQL Server and turns each
 * result set into a list of column-name dictionaries. CheckConnectionAsync opens a connection and
 * runs a trivial query as a probe. HandleAsync has the RPC delegate shape: it reads query and
 * params, opens a fresh connection per call, and turns database errors into eu.lordanex.sql_error
 * WAMP errors.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using Sentry;
using LordaNex.Sync.Service.Diagnostics;
using LordaNex.Sync.Service.Rpc;

namespace LordaNex.Sync.Service.Sql;

public sealed class SqlRawHandler
{
	private readonly string _connectionString;
	private readonly int _commandTimeoutSeconds;

	public SqlRawHandler(string connectionString, int commandTimeoutSeconds)
	{
		// Parsing through DbConnectionStringBuilder throws on malformed syntax, so a bad setting
		// fails at construction.
		_ = new DbConnectionStringBuilder { ConnectionString = connectionString };
		_connectionString = connectionString;
		_commandTimeoutSeconds = commandTimeoutSeconds;
	}

	public async Task CheckConnectionAsync(CancellationToken cancellationToken = default)
	{
		await using DbConnection connection = CreateConnection();
		await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

		await using DbCommand command = connection.CreateCommand();
		command.CommandText = "SELECT 1";
		command.CommandTimeout = _commandTimeoutSeconds;
		_ = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
	}

	public async Task<object?> HandleAsync(RpcInvocation invocation, CancellationToken cancellationToken)
	{
		string? query = invocation.Get<string?>("query", null);
		if (string.IsNullOrWhiteSpace(query))
		{
			throw WampErrorFactory.Create("eu.lordanex.sql_error", "Pole query jest wymagane.");
		}

		object?[] parameters = invocation.Get<object?[]>("params", []) ?? [];

		try
		{
			await using DbConnection connection = CreateConnection();
			await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

			await using DbCommand command = connection.CreateCommand();
			command.CommandText = query;
			command.CommandTimeout = _commandTimeoutSeconds;

			// Element i is bound as @{i+1}, so params [5, "x"] fills @1 and @2 in the query.
			for (var index = 0; index < parameters.Length; index++)
			{
				DbParameter parameter = command.CreateParameter();
				parameter.ParameterName = $"@{index + 1}";
				parameter.Value = NormalizeParameter(parameters[index]);
				_ = command.Parameters.Add(parameter);
			}

			var recordsets = new List<IReadOnlyList<IReadOnlyDictionary<string, object?>>>();
			var rowsAffected = new List<int>();

			await using (DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
			{
				do
				{
					if (reader.FieldCount > 0)
					{
						var rows = new List<IReadOnlyDictionary<string, object?>>();
						while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
						{
							var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
							for (var column = 0; column < reader.FieldCount; column++)
							{
								string name = reader.GetName(column);
								// Names are compared case-insensitively, and a repeated name gets
								// its 1-based position appended, so a second Id column at index 1
								// becomes Id_2.
								if (row.ContainsKey(name))
								{
									name = $"{name}_{column + 1}";
								}

								row[name] = await reader.IsDBNullAsync(column, cancellationToken).ConfigureAwait(false)
									? null
									: NormalizeResultValue(reader.GetValue(column));
							}

							rows.Add(row);
						}

						recordsets.Add(rows);
					}
				}
				while (await reader.NextResultAsync(cancellationToken).ConfigureAwait(false));

				// This is read once after all result sets, so the list holds at most one total. A
				// negative value is left out.
				if (reader.RecordsAffected >= 0)
				{
					rowsAffected.Add(reader.RecordsAffected);
				}
			}

			return new SqlRawResult
			{
				Recordsets = recordsets,
				Recordset = recordsets.FirstOrDefault(),
				Output = new Dictionary<string, object?>(),
				RowsAffected = rowsAffected,
			};
		}
		catch (DbException exception)
		{
			// SqlException exposes the server error number as Number, read here by reflection, and
			// ErrorCode is the fallback. The code goes to Sentry and into the error details.
			object? code = exception.GetType().GetProperty("Number")?.GetValue(exception) ?? exception.ErrorCode;
			ConsoleLogger.Error($"Błąd SQL {code}: {exception.Message}", exception);
			await SentryReporter.CaptureAsync(exception, scope =>
			{
				scope.SetTag("rpc.procedure", "eu.lordanex.sql_raw");
				scope.SetExtra("sql.error_code", code);
			}).ConfigureAwait(false);

			throw WampErrorFactory.Create("eu.lordanex.sql_error", exception.Message, new Dictionary<string, object?>
			{
				["code"] = code,
			});
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			// Only cancellations the caller did not request become an SQL error. A caller
			// cancellation propagates, and DelegateRpcOperation reports it as wamp.error.canceled.
			throw WampErrorFactory.Create("eu.lordanex.sql_error", "Przekroczono czas wykonania zapytania SQL.");
		}
	}

	private DbConnection CreateConnection()
	{
		return new SqlConnection(_connectionString);
	}

	private static object NormalizeParameter(object? value)
	{
		// A JValue is unwrapped to its CLR value, and null becomes DBNull so the parameter is sent
		// as SQL NULL.
		if (value is JValue jValue)
		{
			value = jValue.Value;
		}

		return value ?? DBNull.Value;
	}

	private static object? NormalizeResultValue(object? value)
	{
		// Binary values become a Buffer-shaped object with the bytes as ints, e.g. {0x01, 0xFF}
		// gives data [1, 255].
		return value switch
		{
			byte[] bytes => new Dictionary<string, object?>
			{
				["type"] = "Buffer",
				["data"] = bytes.Select(item => (int)item).ToArray(),
			},
			_ => value,
		};
	}
}
