namespace LordaNex.Sync.Service
{
    /// <summary>
    /// Service option definitions.
    /// </summary>
    /// <param name="ServiceName">
    /// Service name.
    /// </param>
    /// <param name="ServiceVersion">
    /// Service version.
    /// </param>
    /// <param name="RuntimeLabel">
    /// Runtime label.
    /// </param>
    /// <param name="RuntimePath">
    /// Runtime path.
    /// </param>
    /// <param name="Portal">
    /// Portal (realm) to join.
    /// </param>
    /// <param name="WampServerUrl">
    /// WAMP server address.
    /// </param>
    /// <param name="ReconnectDelaySeconds">
    /// Delay in seconds before reconnecting.
    /// </param>
    /// <param name="SqlConnectionString">
    /// SQL connection string.
    /// </param>
    /// <param name="SqlCommandTimeoutSeconds">
    /// SQL command timeout in seconds.
    /// </param>
    /// <param name="LogDirectory">
    /// Log directory.
    /// </param>
    /// <param name="LogPrefix">
    /// Log file prefix.
    /// </param>
    public sealed record SyncServiceOptions(
        string ServiceName,
        string ServiceVersion,
        string RuntimeLabel,
        string RuntimePath,
        string Portal,
        string WampServerUrl,
        int ReconnectDelaySeconds,
        string SqlConnectionString,
        int SqlCommandTimeoutSeconds,
        string LogDirectory,
        string LogPrefix)
    {
    }
}
