/*
 * Immutable settings passed to IEnovaOrderAdapter.Initialize, wrapping the connection options.
 */
namespace LordaNex.Enova.Contracts;

public sealed record EnovaAdapterConfiguration(
    EnovaConnectionOptions Connection,
    string DocumentDefinition,
    string DefaultWarehouseCode,
    OrderSaveMode SaveMode);
