/*
 * Settings passed to an adapter's Initialize call; verbose logging defaults to off.
 */
namespace LordaNex.Sync.Contracts;

public sealed record ErpAdapterConfiguration(
    ErpConnectionOptions Connection,
    string DocumentDefinition,
    string? DefaultWarehouseCode,
    OrderSaveMode SaveMode,
    bool VerboseLogging = false);
