/*
 * Holds an optional DSN string, set only during object initialization.
 */
namespace LordaNex.Enova.Service.Configuration;

public sealed class SentrySettings
{
    public string? Dsn { get; init; }
}
