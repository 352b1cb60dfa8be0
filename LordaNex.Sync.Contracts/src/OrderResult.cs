/*
 * Summary of a created order as returned by CreateOrder, with line count and net, VAT and gross
 * totals.
 */
namespace LordaNex.Sync.Contracts;

public sealed record OrderResult(
    int Id,
    string Number,
    OrderSaveMode SaveMode,
    string CustomerCode,
    string? WarehouseCode,
    string? CustomerReference,
    int LineCount,
    decimal Net,
    decimal Vat,
    decimal Gross,
    bool HasDiscount);
