/*
 * Loads the service's JSON configuration file, validates it, and combines it with secrets from
 * environment variables into a RuntimeSettings object. Load deserializes case-insensitively, skips
 * comments, allows trailing commas, accepts enum names as strings and then runs Validate.
 * ResolveRuntimeSettings is meant to run on a loaded instance: it reads the Enova password and SQL
 * connection string from the environment variables named in the file and turns the configured
 * paths into absolute ones. The smaller classes map one JSON section each, and their initializers
 * supply the value used when a key is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using LordaNex.Sync.Contracts;

namespace LordaNex.Enova.Service.Configuration;

public sealed class ServiceSettings
{
    public static ServiceSettings Load(string path)
    {
        if (!File.Exists(path))
            throw new ConfigurationException($"Nie znaleziono pliku konfiguracji: {path}", null);

        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() }
        };

        ServiceSettings settings;
        try
        {
            // Deserialize returns null for a document that is just the JSON literal null, which is
            // turned into an error here. This ConfigurationException is not a JsonException, so
            // the catch below does not rewrap it.
            settings = JsonSerializer.Deserialize<ServiceSettings>(File.ReadAllText(path), options)
                ?? throw new ConfigurationException("Plik konfiguracji jest pusty.", null);
        }
        catch (JsonException exception)
        {
            throw new ConfigurationException($"Niepoprawny JSON konfiguracji: {exception.Message}", exception);
        }

        // Validation runs after deserialization because an explicit null or empty value in the
        // file overrides the property initializers.
        settings.Validate();
        return settings;
    }

    public RuntimeSettings ResolveRuntimeSettings()
    {
        // The password is only checked for absence, so an empty variable is accepted. The
        // connection string below must also be non-blank.
        var enovaPassword = Environment.GetEnvironmentVariable(Enova.PasswordEnvironmentVariable)
            ?? throw new ConfigurationException($"Brak zmiennej środowiskowej {Enova.PasswordEnvironmentVariable} z hasłem operatora Enovy.", null);
        var sqlConnection = Environment.GetEnvironmentVariable(Sql.ConnectionStringEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(sqlConnection))
            throw new ConfigurationException($"Brak zmiennej środowiskowej {Sql.ConnectionStringEnvironmentVariable} z connection stringiem SQL.", null);

        // Variable references such as %ProgramFiles% are expanded first. A relative result is
        // resolved against the current working directory, unlike ResolvePath.
        var installationPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(Enova.InstallationPath));
        return new RuntimeSettings(
            installationPath,
            new ErpAdapterConfiguration(
                new ErpConnectionOptions(Enova.Database, Enova.Operator, enovaPassword, sqlConnection),
                Enova.DocumentDefinition,
                Enova.DefaultWarehouseCode,
                Enova.SaveMode),
            sqlConnection,
            Sql.CommandTimeoutSeconds,
            ResolvePath(Diagnostics.LogDirectory),
            Diagnostics.LogPrefix);
    }

    private void Validate()
    {
        // Sections are checked first because a JSON "wamp": null replaces the default instance,
        // and the checks below would then dereference null. Sentry is only checked for null.
        if (Wamp is null || Enova is null || Sql is null || Diagnostics is null || Sentry is null)
            throw new ConfigurationException("Sekcje wamp, enova, sql, diagnostics i sentry nie mogą mieć wartości null.", null);
        var errors = new List<string>();
        Require(Portal, "portal", errors);
        Require(Wamp.ServerUrl, "wamp.serverUrl", errors);
        if (Wamp.ReconnectDelaySeconds <= 0) errors.Add("wamp.reconnectDelaySeconds musi być większe od zera.");
        Require(Enova.InstallationPath, "enova.installationPath", errors);
        Require(Enova.Database, "enova.database", errors);
        Require(Enova.Operator, "enova.operator", errors);
        Require(Enova.PasswordEnvironmentVariable, "enova.passwordEnvironmentVariable", errors);
        Require(Enova.DocumentDefinition, "enova.documentDefinition", errors);
        Require(Sql.ConnectionStringEnvironmentVariable, "sql.connectionStringEnvironmentVariable", errors);
        if (Sql.CommandTimeoutSeconds <= 0) errors.Add("sql.commandTimeoutSeconds musi być większe od zera.");
        // All problems are collected before throwing, so a single exception lists every invalid
        // parameter, one per line.
        if (errors.Count > 0) throw new ConfigurationException(string.Join(Environment.NewLine, errors), null);
    }

    private static void Require(string value, string name, ICollection<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
            errors.Add($"Parametr '{name}' jest wymagany.");
    }

    /// <summary>
    /// A relative value such as the default "daemon" becomes a folder under the application's base
    /// directory, whatever the working directory is.
    /// </summary>
    private static string ResolvePath(string path) =>
        Path.IsPathRooted(path) ? Path.GetFullPath(path) : Path.GetFullPath(path, AppContext.BaseDirectory);

    public string Portal { get; init; } = string.Empty;
    public WampSettings Wamp { get; init; } = new();
    public EnovaSettings Enova { get; init; } = new();
    public SqlSettings Sql { get; init; } = new();
    public DiagnosticsSettings Diagnostics { get; init; } = new();
    public SentrySettings Sentry { get; init; } = new();
}

public sealed class EnovaSettings
{
    public string InstallationPath { get; init; } = string.Empty;
    public string Database { get; init; } = string.Empty;
    public string Operator { get; init; } = string.Empty;
    /// <summary>
    /// The default is the name of the environment variable that holds the password, not the
    /// password itself.
    /// </summary>
    public string PasswordEnvironmentVariable { get; init; } = "LORDANEX_ENOVA_PASSWORD";
    public string DocumentDefinition { get; init; } = "ZO";
    public string? DefaultWarehouseCode { get; init; }
    /// <summary>
    /// When omitted, this is the enum's zero value.
    /// </summary>
    public OrderSaveMode SaveMode { get; init; }
}

public sealed class WampSettings
{
    public string ServerUrl { get; init; } = string.Empty;
    /// <summary>
    /// The default of 10 passes validation, while an explicit 0 or a negative value is rejected.
    /// </summary>
    public int ReconnectDelaySeconds { get; init; } = 10;
}

public sealed class SqlSettings
{
    public string ConnectionStringEnvironmentVariable { get; init; } = "LORDANEX_SQL_CONNECTION_STRING";
    public int CommandTimeoutSeconds { get; init; } = 30;
}

public sealed class DiagnosticsSettings
{
    public string LogDirectory { get; init; } = "daemon";
    public string LogPrefix { get; init; } = "lordanexsync-enova";
}
