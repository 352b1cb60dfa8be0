namespace LordaNex.Sync.Contracts;

/// <summary>
/// Pełne kontraktowe żądanie utworzenia zamówienia przyjęte przez LordaNex.Sync.
/// </summary>
public sealed class OrderRequest
{
    /// <summary>
    /// Czy firma zamawiająca jest spoza unii
    /// </summary>
    public bool CompanyIsInternational { get; init; }

    /// <summary>
    /// Czy firma zamawiająca jest w unii
    /// </summary>
    public bool CompanyIsInEuropeanUnion { get; init; }

    /// <summary>
    /// ISO kodu waluty: PLN, EUR, GBP, USD, CZK.
    /// </summary>
    public string CurrencyIso { get; init; } = string.Empty;

    /// <summary>
    /// Kod kontrahenta otrzymany dotychczas w polu companyErpId.
    /// </summary>
    public string CustomerCode { get; init; } = string.Empty;

    /// <summary>
    /// Pozycje zamówienia.
    /// </summary>
    public IReadOnlyList<OrderLineRequest> Items { get; init; } = Array.Empty<OrderLineRequest>();
    /// <summary>
    /// Optional; the validator never checks it, so null and empty both pass.
    /// </summary>
    public string? Notes { get; init; }

    /// <summary>
    /// Definicja lub ciąg definicji dokumentu wyznaczony przez adapter online.
    /// </summary>
    public string DocumentDefinition { get; init; } = string.Empty;

    /// <summary>
    /// Optional; the validator never checks it, so null is accepted here.
    /// </summary>
    public string? WarehouseCode { get; init; }

    /// <summary>
    /// Defaults to Buffer when the caller leaves it unset.
    /// </summary>
    public OrderSaveMode SaveMode { get; init; } = OrderSaveMode.Buffer;

    /// <summary>
    /// Pozostałe dane firmy/zamówienia powiązane przez code w extraFields.
    /// </summary>
    public IReadOnlyDictionary<string, string> ExtraFields { get; init; } = new Dictionary<string, string>();
    /// <summary>
    /// Optional and not validated; null is allowed.
    /// </summary>
    public string? CustomerReference { get; init; }
}
