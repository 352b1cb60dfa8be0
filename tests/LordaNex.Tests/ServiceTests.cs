using System.Diagnostics;
using Newtonsoft.Json.Linq;
using SqlServerStandIn;

namespace LordaNex.Tests;

/// <summary>
/// A service running from its build output against the router and the SQL Server stand-in.
/// </summary>
public abstract class RunningService : IDisposable
{
    private readonly Process _router;
    private readonly TdsServer _sql;
    private readonly Process _service;

    protected RunningService(string service)
    {
        // RouterPort and Logs are set by their initializers before this constructor body runs, so
        // they can be used here.
        _router = Stack.Router(RouterPort);
        _sql = Stack.Sql();
        // Optima gets the SQL port inside its configuration file. Enova reads its connection
        // string and password from environment variables instead.
        _service = service == "optima"
            ? Stack.Service(service, Stack.OptimaConfiguration(RouterPort, _sql.Port, Logs), Logs)
            : Stack.Service(service, Stack.EnovaConfiguration(RouterPort, Logs), Logs, Stack.EnovaEnvironment(_sql.Port));
        // Blocks until the service has registered, so no test calls an operation that does not
        // exist yet.
        Stack.WaitForRegistration(RouterPort);
    }

    public int RouterPort { get; } = Stack.FreePort();

    public string Logs { get; } = Stack.TempDirectory();

    public (int Code, JObject Answer) Call(string procedure, object? keywords = null) => Stack.Call(RouterPort, procedure, keywords);

    public void Dispose()
    {
        _service.Kill();
        _router.Kill();
        _sql.Dispose();
    }
}

public sealed class OptimaService() : RunningService("optima");

public sealed class EnovaService() : RunningService("enova");

public class OptimaServiceTests(OptimaService service) : IClassFixture<OptimaService>
{
    /// <summary>
    /// Line one nets 2 × 10 less 10% = 18 and line two nets 1 × 5.5 = 5.5. Together they give the
    /// 23.5 total, and the 10% discount sets hasDiscounts.
    /// </summary>
    private static readonly object TwoLines = new[]
    {
        new { symbol = "T-100", quantity = 2, price_netto = 10m, discount = 10m },
        new { symbol = "T-200", quantity = 1, price_netto = 5.5m, discount = 0m },
    };

    [Fact]
    public void PlaceOrder_SavesTheOrderWithTotalsOfItsLines()
    {
        var (code, answer) = service.Call("eu.lordanex.place_order", new { currency_iso = "PLN", companyErpId = "ABC", externalOrderNumber = "Z-1", lines = TwoLines });

        Assert.Equal(0, code);
        var order = answer["args"]![0]!;
        Assert.StartsWith("RO/", (string)order["erpOrderNumber"]!);
        Assert.Equal("1", (string)order["warehouseErpId"]!);
        Assert.Equal("Z-1", (string)order["externalOrderNumber"]!);
        Assert.Equal(2, (int)order["processedItemsCount"]!);
        Assert.Equal(23.5m, (decimal)order["totalNet"]!);
        // The VAT total depends on the rates the stub ERP holds for each product. Gross is net
        // plus VAT: 23.5 + 4.58 = 28.08.
        Assert.Equal(4.58m, (decimal)order["totalVat"]!);
        Assert.Equal(28.08m, (decimal)order["totalGross"]!);
        Assert.True((bool)order["hasDiscounts"]!);
    }

    [Fact]
    public void PlaceOrder_AnswersErrorsWithTheirUriAndDetails()
    {
        // An empty companyErpId fails validation before the ERP is touched, and the validator's
        // list comes back under kwargs.errors.
        var (code, invalid) = service.Call("eu.lordanex.place_order", new { currency_iso = "PLN", companyErpId = "", lines = TwoLines });
        var (_, unknown) = service.Call("eu.lordanex.place_order", new { currency_iso = "PLN", companyErpId = "ABC", lines = new[] { new { symbol = "NOPE", quantity = 1, price_netto = 1 } } });
        // The lines carry only price_netto, so a document definition that needs gross prices is
        // refused, with requiredField naming the missing price.
        var (_, gross) = service.Call("eu.lordanex.place_order", new { currency_iso = "PLN", companyErpId = "ABC", documentDefinition = "ROB", lines = TwoLines });

        Assert.Equal(1, code);
        Assert.Equal("eu.lordanex.erp.invalid_order_lines", (string)invalid["error"]!);
        Assert.Equal(["Pole companyErpId jest wymagane."], invalid["kwargs"]!["errors"]!.ToObject<string[]>()!);
        Assert.Equal("eu.lordanex.product_not_found", (string)unknown["error"]!);
        Assert.Equal("NOPE", (string)unknown["kwargs"]!["symbol"]!);
        Assert.Equal("price_brutto", (string)gross["kwargs"]!["requiredField"]!);
    }

    [Fact]
    public void SqlRaw_AnswersRowsCountsAndErrors()
    {
        var (_, select) = service.Call("eu.lordanex.sql_raw", new { query = "SELECT Kod, Zdjecie FROM Towary WHERE Cena > @1 AND Kod <> @2 ORDER BY Kod", @params = new object[] { 5, "T-300" } });
        var (_, insert) = service.Call("eu.lordanex.sql_raw", new { query = "INSERT INTO Kontrahenci (Kod, Nazwa, Kraj) VALUES (@1, 'a', 'PL'), (@2, 'b', 'PL')", @params = new[] { "N1", "N2" } });
        // Malformed SQL gives an error answer carrying the SQL error code in kwargs. A blank query
        // is refused before it reaches SQL.
        var (code, bad) = service.Call("eu.lordanex.sql_raw", new { query = "SELEKT 1" });
        var (_, empty) = service.Call("eu.lordanex.sql_raw", new { query = " " });

        var result = select["args"]![0]!;
        Assert.Equal(["T-100", "T-200"], result["recordset"]!.Select(row => (string)row["Kod"]!));
        // recordset is the same as the first entry of recordsets.
        Assert.Equal(result["recordset"], result["recordsets"]![0]);
        // Binary columns come back as a Buffer object holding the bytes as numbers.
        Assert.Equal(JToken.Parse("""{ "type": "Buffer", "data": [1, 2, 255] }"""), result["recordset"]![1]!["Zdjecie"]);
        Assert.Equal([2], insert["args"]![0]!["rowsAffected"]!.ToObject<int[]>()!);
        Assert.Equal(1, code);
        Assert.Equal("eu.lordanex.sql_error", (string)bad["error"]!);
        Assert.Equal(1, (int)bad["kwargs"]!["code"]!);
        Assert.Equal("Pole query jest wymagane.", (string)empty["kwargs"]!["message"]!);
    }

    [Fact]
    public void Diagnostics_AnswerVersionInfoAndLogsOfTheRunningService()
    {
        // Provokes a SQL error first, so the error log checked below has an entry.
        service.Call("eu.lordanex.sql_raw", new { query = "SELECT * FROM Brak" });

        var version = service.Call("eu.lordanex.sync.get_version").Answer["args"]![0]!;
        var info = service.Call("eu.lordanex.sync.get_info").Answer["args"]![0]!;
        var log = (string)service.Call("eu.lordanex.sync.get_log").Answer["args"]![0]!;
        var errorLog = (string)service.Call("eu.lordanex.sync.get_error_log").Answer["args"]![0]!;

        Assert.Equal("LordaNex Optima Sync", (string)version["service"]!);
        Assert.Equal((string)version["version"]!, (string)info["version"]!);
        // info reports the configured installation path and database, and its details include the
        // COM ProgID the stub reports.
        Assert.Equal(Stack.PathOf("stubs/erp/optima"), (string)info["Optima path"]!);
        Assert.Equal("DEMO", (string)info["database"]!);
        Assert.Equal("OptimaCom.Application", (string)info["details"]!["COM ProgID"]!);
        Assert.Contains("Załadowano Comarch ERP Optima", log);
        Assert.Contains("Błąd SQL 1: no such table: Brak", errorLog);
    }
}

public class EnovaServiceTests(EnovaService service) : IClassFixture<EnovaService>
{
    [Fact]
    public void PlaceOrder_SavesTheOrderThroughTheLoadedAdapter()
    {
        var lines = new[] { new { symbol = "T-100", quantity = 3, price_netto = 10m, discount = 0m }, new { symbol = "T-200", quantity = 2, price_netto = 2.5m, discount = 50m } };
        // 3 × 10 = 30 plus 2 × 2.5 less 50% = 2.5 gives the 32.5 net total. The gross total
        // depends on the stub's rates for each product.
        var (code, answer) = service.Call("eu.lordanex.place_order", new { currency_iso = "PLN", companyErpId = "ABC", lines });
        // An unknown customer code is answered with company_not_found instead of an order.
        var (_, unknown) = service.Call("eu.lordanex.place_order", new { currency_iso = "PLN", companyErpId = "NOPE", lines });

        Assert.Equal(0, code);
        var order = answer["args"]![0]!;
        Assert.StartsWith("ZO/", (string)order["erpOrderNumber"]!);
        // The warehouse comes from defaultWarehouseCode in the Enova configuration.
        Assert.Equal("MAG", (string)order["warehouseErpId"]!);
        Assert.Equal(32.5m, (decimal)order["totalNet"]!);
        Assert.Equal(39.6m, (decimal)order["totalGross"]!);
        Assert.Equal("eu.lordanex.company_not_found", (string)unknown["error"]!);
    }

    [Fact]
    public void SqlRaw_AnswersRowsOfAParameterisedQuery()
    {
        // Only customers with Kraj PL and a positive Id are expected, bound from params in order.
        var (code, answer) = service.Call("eu.lordanex.sql_raw", new { query = "SELECT Kod FROM Kontrahenci WHERE Kraj = @1 AND Id > @2", @params = new object[] { "PL", 0 } });

        Assert.Equal(0, code);
        Assert.Equal(["ABC", "XYZ"], answer["args"]![0]!["recordset"]!.Select(row => (string)row["Kod"]!));
    }
}
