/*
 * Init-only order and line inputs whose defaults keep the strings and the item list non-null
 * unless a caller sets null; OrderValidator.Validate checks these fields.
 */
namespace LordaNex.Enova.Contracts;

public sealed class OrderRequest
{
    public string CustomerCode { get; init; } = string.Empty;
    /// <summary>
    /// An unset definition defaults to "ZO", but the validator still rejects a blank value that is
    /// set explicitly.
    /// </summary>
    public string DocumentDefinition { get; init; } = "ZO";
    public IReadOnlyList<OrderLineRequest> Items { get; init; } = Array.Empty<OrderLineRequest>();
    public string? CustomerReference { get; init; }
    public string? Notes { get; init; }
    public string? WarehouseCode { get; init; }
    /// <summary>
    /// Buffer is the zero enum value, so an unset mode also equals default(OrderSaveMode).
    /// </summary>
    public OrderSaveMode SaveMode { get; init; } = OrderSaveMode.Buffer;
}

public sealed class OrderLineRequest
{
    public string ProductCode { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    /// <summary>
    /// The validator accepts only values from 0 to 100 inclusive.
    /// </summary>
    public decimal Discount { get; init; }
}
