/*
 * Groups the service's runtime settings into one immutable record, and defines an exception that
 * carries a message and an optional inner cause.
 */
using System;
using LordaNex.Sync.Contracts;

namespace LordaNex.Enova.Service.Configuration;

public sealed record RuntimeSettings(
    string EnovaInstallationPath,
    ErpAdapterConfiguration EnovaConfiguration,
    string SqlConnectionString,
    int SqlCommandTimeoutSeconds,
    string LogDirectory,
    string LogPrefix);

public sealed class ConfigurationException : Exception
{
    /// <summary>
    /// The inner exception defaults to null, so callers can either wrap an underlying failure or
    /// pass only a message.
    /// </summary>
    public ConfigurationException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
