/*
 * Reads a JSON configuration file into nested settings sections, checks it, and flattens it into
 * the runtime record the service and adapter consume. Load deserializes with case-insensitive
 * property names, skipped comments, trailing commas and enums written as names. It then runs
 * Validate, which gathers every missing or out-of-range value into a single exception.
 * ResolveRuntimeSettings builds paths and adapter options and relies on that validation having
 * rejected a null password, so call it on instances returned by Load.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LordaNex.Optima.Adapter;
using LordaNex.Sync.Contracts;
using LordaNex.Sync.Service;
using LordaNex.Sync.Service.Sql;

namespace LordaNex.Optima.Service.Configuration;

/// <summary>
/// Ustawienia tego wdrożenia Optimy.
/// </summary>
public sealed class OptimaServiceSettings
{
    public string Portal { get; init; } = string.Empty;
    public WampSettings Wamp { get; init; } = new();
    public OptimaSettings Optima { get; init; } = new();
    public SqlSettings Sql { get; init; } = new();
    public SentrySettings Sentry { get; init; } = new();
    public DiagnosticsSettings Diagnostics { get; init; } = new();

    /// <summary>
    /// Every failure it detects becomes ServiceConfigurationException: a missing file, a null
    /// document, malformed JSON (wrapped with the parser message) and failed validation.
    /// </summary>
    public static OptimaServiceSettings Load(string path)
    {
        if (!File.Exists(path))
        {
            throw new ServiceConfigurationException($"Nie znaleziono pliku konfiguracji: {path}");
        }

        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() }
        };

        try
        {
            var settings = JsonSerializer.Deserialize<OptimaServiceSettings>(
                File.ReadAllText(path), options);
            // Deserialize returns null for a document that is the JSON literal null; an empty file
            // instead raises JsonException and is reported by the catch below.
            if (settings is null)
            {
                throw new ServiceConfigurationException("Plik konfiguracji jest pusty.");
            }
            settings.Validate();
            return settings;
        }
        catch (JsonException exception)
        {
            throw new ServiceConfigurationException(
                $"Niepoprawny JSON konfiguracji: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// The installation path has environment variables expanded and is made absolute against the
    /// current working directory, while the log directory is resolved against the application base
    /// directory. The warehouse id is passed as text, for example 1 becomes "1". The SQL connection
    /// string feeds both the ERP connection options and the runtime record.
    /// </summary>
    public OptimaRuntimeSettings ResolveRuntimeSettings(bool verboseLogging) =>
        new(
            Path.GetFullPath(Environment.ExpandEnvironmentVariables(
                Optima.InstallationPath)),
            new ErpAdapterConfiguration(
                new ErpConnectionOptions(
                    Optima.Database,
                    Optima.Operator,
                    Optima.Password!,
                    Sql.ConnectionString),
                Optima.DocumentDefinition,
                Optima.DefaultWarehouseId.ToString(),
                Optima.SaveMode,
                verboseLogging),
            Sql.ConnectionString,
            Sql.CommandTimeoutSeconds,
            ResolvePath(Diagnostics.LogDirectory),
            Diagnostics.LogPrefix);

    private void Validate()
    {
        // A section explicitly set to null in JSON overrides its initializer, so this runs first
        // because the checks below dereference every section.
        if (Wamp is null || Optima is null || Sql is null || Sentry is null || Diagnostics is null)
        {
            throw new ServiceConfigurationException("Sekcje wamp, optima, sql, sentry i diagnostics nie mogą mieć wartości null.");
        }
        // Errors are collected rather than thrown one by one, so a single run reports all problems
        // joined by newlines.
        var errors = new List<string>();
        Require(Portal, "portal", errors);
        Require(Wamp.ServerUrl, "wamp.serverUrl", errors);
        Require(Optima.InstallationPath, "optima.installationPath", errors);
        Require(Optima.Database, "optima.database", errors);
        Require(Optima.Operator, "optima.operator", errors);
        // Only null is rejected here, so an empty password passes, unlike fields checked with
        // Require, which also rejects whitespace.
        if (Optima.Password is null)
        {
            errors.Add("Parametr 'optima.password' jest wymagany.");
        }
        Require(Optima.DocumentDefinition, "optima.documentDefinition", errors);
        if (Optima.DefaultWarehouseId <= 0)
        {
            errors.Add("optima.defaultWarehouseId musi być większe od zera.");
        }
        Require(Sql.ConnectionString, "sql.connectionString", errors);
        if (Sql.CommandTimeoutSeconds <= 0)
        {
            errors.Add("sql.commandTimeoutSeconds musi być większe od zera.");
        }
        if (Wamp.ReconnectDelaySeconds <= 0)
        {
            errors.Add("wamp.reconnectDelaySeconds musi być większe od zera.");
        }
        if (errors.Count > 0)
        {
            throw new ServiceConfigurationException(string.Join(Environment.NewLine, errors));
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only values all count as missing.
    /// </summary>
    private static void Require(string value, string name, ICollection<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            errors.Add($"Parametr '{name}' jest wymagany.");
        }
    }

    /// <summary>
    /// A relative value such as the default "daemon" becomes a folder under the application base
    /// directory whatever the working directory is; rooted paths are only normalized.
    /// </summary>
    private static string ResolvePath(string path) =>
        Path.IsPathRooted(path) ? Path.GetFullPath(path) : Path.GetFullPath(path, AppContext.BaseDirectory);
}

public sealed class WampSettings
{
    public string ServerUrl { get; init; } = string.Empty;
    /// <summary>
    /// Used when the key is absent from the file; Validate rejects zero or negative values.
    /// </summary>
    public int ReconnectDelaySeconds { get; init; } = 10;
}

public sealed class OptimaSettings
{
    public string InstallationPath { get; init; } = string.Empty;
    public string Database { get; init; } = string.Empty;
    public string Operator { get; init; } = string.Empty;
    public string? Password { get; init; }
    public string DocumentDefinition { get; init; } = "RO";
    public int DefaultWarehouseId { get; init; } = 1;
    /// <summary>
    /// When omitted this takes the enum's zero value; in JSON it may be given by member name
    /// through the string enum converter.
    /// </summary>
    public OrderSaveMode SaveMode { get; init; }
}

public sealed class SqlSettings
{
    public string ConnectionString { get; init; } = string.Empty;
    public int CommandTimeoutSeconds { get; init; } = 30;
}

public sealed class SentrySettings
{
    /// <summary>
    /// Optional and not validated; passed as is to Sentry initialization.
    /// </summary>
    public string? Dsn { get; init; }
}

public sealed class DiagnosticsSettings
{
    public string LogDirectory { get; init; } = "daemon";
    public string LogPrefix { get; init; } = "lordanexsync-optima";
}

/// <summary>Ujednolicone ustawienia używane przez logikę i bibliotekę LordaNex.</summary>
public sealed record OptimaRuntimeSettings(
    string InstallationPath,
    ErpAdapterConfiguration AdapterConfiguration,
    string SqlConnectionString,
    int SqlCommandTimeoutSeconds,
    string LogDirectory,
    string LogPrefix);
