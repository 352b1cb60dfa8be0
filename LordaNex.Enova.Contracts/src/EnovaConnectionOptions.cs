/*
 * Immutable database name and operator credentials, carried in
 * EnovaAdapterConfiguration.Connection.
 */
namespace LordaNex.Enova.Contracts;

public sealed record EnovaConnectionOptions(
    string DatabaseName,
    string OperatorName,
    string Password);
