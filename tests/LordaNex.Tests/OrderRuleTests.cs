/*
 * Checks the order rules on their own. OrderValidator returns every problem as a list in a fixed
 * order. OptimaOrderAdapter validates its configuration on Initialize, picks unit prices by
 * calculation mode, and validates orders before calling its COM facade. FakeFacade counts the
 * orders that reach it and fails each one with a product error. That lets the tests tell whether a
 * call got past validation and whether the facade's error came back unwrapped.
 */
using LordaNex.Optima.Adapter;
using LordaNex.Sync.Contracts;

namespace LordaNex.Tests;

public class OrderValidatorTests
{
    /// <summary>
    /// A line that passes every rule. It is used as item 0 so that only the later items produce
    /// errors.
    /// </summary>
    private static readonly OrderLineRequest Line = new() { ProductCode = "T-100", Quantity = 1, UnitPriceNet = 1 };

    [Fact]
    public void ReportsEveryHeaderProblemAndKeepsThemWhenThereAreNoLines()
    {
        // An empty order with one blank, null-valued extra field. The header errors come first,
        // then the extra field checks, and the missing lines are still reported rather than ending
        // validation early.
        var errors = OrderValidator.Validate(new OrderRequest
        {
            ExtraFields = new Dictionary<string, string> { [" "] = null! },
        });

        Assert.Equal(
            ["Pole currency_iso jest wymagane.", "Pole companyErpId jest wymagane.", "Definicja dokumentu jest wymagana.", "Kod w extraFields nie może być pusty.", "extraFields[' '] musi być tekstem.", "Zamówienie musi zawierać co najmniej jedną pozycję."],
            errors);
        // A null order gives a single error and no further checks.
        Assert.Equal(["Brak danych zamówienia."], OrderValidator.Validate(null));
    }

    [Fact]
    public void ChecksEachLineByItsIndex()
    {
        // Errors are prefixed with lines[i] and name fields by their wire names, such as symbol
        // and price_netto, not by their C# property names.
        var errors = OrderValidator.Validate(new OrderRequest
        {
            CurrencyIso = "PLN",
            CustomerCode = "ABC",
            DocumentDefinition = "RO",
            Items =
            [
                Line,
                null!,
                new() { Quantity = 0 },
                new() { ProductCode = "A", Quantity = 1, UnitPriceNet = -1, UnitPriceGross = -2, Discount = 100.01m },
                new() { ProductCode = "A", Quantity = 1, UnitPriceGross = 0, Discount = 100 },
                new() { ProductCode = "A", Quantity = 1, UnitPriceNet = 1, Discount = -1 },
            ],
        });

        Assert.Equal(
            ["lines[1]: pozycja nie może być pusta.", "lines[2].symbol jest wymagane.", "lines[2].quantity musi być większe od zera.", "lines[2]: wymagane jest price_netto lub price_brutto.", "lines[3].price_netto nie może być ujemne.", "lines[3].price_brutto nie może być ujemne.", "lines[3].discount musi mieścić się w zakresie 0-100.", "lines[5].discount musi mieścić się w zakresie 0-100."],
            errors);
    }
}

public class OptimaOrderAdapterTests
{
    /// <summary>
    /// A valid configuration for the fake adapter. Tests reuse it after provoking errors.
    /// </summary>
    private static readonly ErpAdapterConfiguration Configuration = new(new ErpConnectionOptions("DEMO", "ADMIN", "x", "-"), "RO", "1", OrderSaveMode.Buffer);

    [Fact]
    public void Initialize_ReportsConfigurationErrorsTogetherAndOnlyOnce()
    {
        using var adapter = new OptimaOrderAdapter("erp", new FakeFacade());

        // Four values are invalid: a blank database, an empty operator, an empty definition and
        // warehouse "0". All four appear in one message, joined by " | ".
        var error = Assert.Throws<ErpOperationException>(() => adapter.Initialize(new ErpAdapterConfiguration(new ErpConnectionOptions(" ", "", "x", "-"), "", "0", OrderSaveMode.Buffer)));
        // A failed Initialize does not count as initialised, so this valid call still succeeds.
        // Only an Initialize after a successful one is refused below.
        adapter.Initialize(Configuration);

        Assert.Equal("eu.lordanex.erp.configuration_error", error.ErrorUri);
        Assert.Equal("Nazwa firmy/bazy Optimy jest wymagana. | Operator Optimy jest wymagany. | Definicja dokumentu Optimy jest wymagana. | optima.defaultWarehouseId musi być dodatnim identyfikatorem liczbowym.", error.Message);
        Assert.Throws<InvalidOperationException>(() => adapter.Initialize(Configuration));
    }

    [Fact]
    public void SelectUnitPrice_TakesThePriceTheCalculationModeNeeds()
    {
        var line = new OrderLineRequest { UnitPriceNet = 10, UnitPriceGross = 12.3m };

        // Mode 2 takes the gross price and mode 1 the net price from the same line.
        Assert.Equal(12.3m, OptimaOrderAdapter.SelectUnitPrice(2, line, 0));
        Assert.Equal(10m, OptimaOrderAdapter.SelectUnitPrice(1, line, 0));
        // When mode 2 needs a gross price the line lacks, the error names the index passed as the
        // third argument, here lines[3].
        var error = Assert.Throws<ErpOperationException>(() => OptimaOrderAdapter.SelectUnitPrice(2, new OrderLineRequest { UnitPriceNet = 10 }, 3));
        Assert.Equal("lines[3].price_brutto jest wymagane przez wybraną definicję dokumentu.", error.Message);
    }

    [Fact]
    public void CreateOrder_RefusesInvalidOrdersBeforeTheComThreadAndRethrowsItsErrorsUnwrapped()
    {
        var facade = new FakeFacade();
        using var adapter = new OptimaOrderAdapter("erp", facade);
        adapter.Initialize(Configuration);

        // The empty order fails validation inside the adapter, so the facade is never called for
        // it.
        var invalid = Assert.Throws<ErpOperationException>(() => adapter.CreateOrder(new OrderRequest()));
        var failed = Assert.Throws<ErpOperationException>(() => adapter.CreateOrder(new OrderRequest { CurrencyIso = "PLN", CustomerCode = "ABC", DocumentDefinition = "RO", Items = [new() { ProductCode = "A", Quantity = 1, UnitPriceNet = 1 }] }));

        Assert.Equal("eu.lordanex.erp.invalid_order_lines", invalid.ErrorUri);
        Assert.Equal("eu.lordanex.product_not_found", failed.ErrorUri);
        // Only the valid order reached the facade, and its product error came out with its own URI
        // rather than wrapped in another one.
        Assert.Equal(1, facade.Orders);
    }

    private sealed class FakeFacade : IOptimaComFacade
    {
        public int Orders { get; private set; }

        public OptimaRuntimeInfo InspectRuntime(string installationPath) => new("1.0", "Fake.Application", "X64");

        public void CheckConnection(ErpAdapterConfiguration configuration)
        {
        }

        /// <summary>
        /// Counts the call before throwing, so the count proves the call was made even though it
        /// failed.
        /// </summary>
        public OrderResult CreateOrder(ErpAdapterConfiguration configuration, OrderRequest request)
        {
            Orders++;
            throw new ErpOperationException("eu.lordanex.product_not_found", "Nie ma.");
        }
    }
}
