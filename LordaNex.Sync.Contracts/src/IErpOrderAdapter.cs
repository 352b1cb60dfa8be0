namespace LordaNex.Sync.Contracts;

/// <summary>
/// Kontrakt pluginu online, który umożliwia utworzenie zamówienia.
/// </summary>
public interface IErpOrderAdapter : IDisposable
{
    /// <summary>
    /// Weryfikuje logowanie, bazę, dostęp do pracowników i definicji dokumentów.
    /// </summary>
    ErpAdapterInfo Initialize(ErpAdapterConfiguration configuration);

    /// <summary>
    /// Cykliczny test połączenia używany do odświeżania informacji o instancji ERP.
    /// </summary>
    void CheckConnection();

    /// <summary>
    /// Tworzy zamówienie/zapytanie ofertowe zgodne z definicją dokumentu i parametrami zapisu.
    /// </summary>
    OrderResult CreateOrder(OrderRequest request);
}
