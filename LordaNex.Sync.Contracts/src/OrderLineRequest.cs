/*
 * One requested order line, whose fields OrderValidator checks.
 */
namespace LordaNex.Sync.Contracts;

public sealed class OrderLineRequest
{
    /// <summary>
    /// Symbol/kod towaru w systemie ERP.
    /// </summary>
    public string ProductCode { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    public decimal? UnitPriceNet { get; init; }
    public decimal? UnitPriceGross { get; init; }
    /// <summary>
    /// OrderValidator accepts only values from 0 to 100.
    /// </summary>
    public decimal Discount { get; init; }
}
