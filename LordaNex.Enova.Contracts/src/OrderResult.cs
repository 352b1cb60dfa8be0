/*
 * Immutable outcome of CreateOrder: identifiers, echoed request fields, line count, net, VAT and
 * gross totals.
 */
namespace LordaNex.Enova.Contracts;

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
