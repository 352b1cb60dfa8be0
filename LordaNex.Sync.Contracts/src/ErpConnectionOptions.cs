namespace LordaNex.Sync.Contracts;

/// <summary>
/// Dane przekazywane adapterowi przez resolver ERP podczas inicjalizacji sesji.
/// </summary>
public sealed record ErpConnectionOptions(
    string DatabaseName,
    string OperatorName,
    string Password,
    string SqlConnectionString);
