// Stand-in for the ERP's COM server, which can't be had here: the late-bound facade of the Optima
// adapter loads this assembly from the installation folder and calls only these members. Records
// are held in memory, seeded from optima-data.json beside the DLL.
using System.Text.Json;

namespace OptimaCom;

public sealed class Application
{
    private static readonly Dictionary<string, int> Counters = [];
    private readonly Data _data;
    private bool _loggedIn;

    public Application()
    {
        var path = Path.Combine(Path.GetDirectoryName(typeof(Application).Assembly.Location)!, "optima-data.json");
        _data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    }

    public void Login(string operatorName, string password, string company)
    {
        if (!_data.Companies.Contains(company))
        {
            throw new InvalidOperationException($"Firma '{company}' nie istnieje.");
        }

        if (!_data.Operators.Any(row => row.Name == operatorName && row.Password == password))
        {
            throw new UnauthorizedAccessException($"Błędny operator '{operatorName}' lub hasło.");
        }

        _loggedIn = true;
    }

    public void Logout() => _loggedIn = false;

    public Customer? FindCustomer(string code) => Rows(_data.Customers).FirstOrDefault(row => row.Code == code);

    public Warehouse? FindWarehouse(int id) => Rows(_data.Warehouses).FirstOrDefault(row => row.Id == id);

    public Definition? FindDefinition(string symbol) => Rows(_data.Definitions).FirstOrDefault(row => row.Symbol == symbol);

    public Product? FindProduct(string code) => Rows(_data.Products).FirstOrDefault(row => row.Code == code);

    public Document NewDocument(Definition definition) => new(Rows([definition]).Single());

    internal static int Next(string counter)
    {
        lock (Counters)
        {
            return Counters[counter] = Counters.GetValueOrDefault(counter) + 1;
        }
    }

    private T[] Rows<T>(T[] rows) => _loggedIn ? rows : throw new InvalidOperationException("Operator nie jest zalogowany.");

    private sealed record Data(
        string[] Companies,
        Operator[] Operators,
        Customer[] Customers,
        Product[] Products,
        Warehouse[] Warehouses,
        Definition[] Definitions);

    private sealed record Operator(string Name, string Password);
}

public sealed record Customer(string Code);

public sealed record Product(string Code, decimal VatRate);

public sealed record Warehouse(int Id, string Symbol);

/// <summary>
/// CalculationMode 2 takes gross prices; any other takes net prices.
/// </summary>
public sealed record Definition(string Symbol, int CalculationMode);

public sealed class Document(Definition definition)
{
    private readonly Dictionary<string, string> _attributes = [];

    public Customer? Customer { get; set; }

    public Warehouse? Warehouse { get; set; }

    public string Currency { get; set; } = "PLN";

    /// <summary>
    /// 0 domestic, 1 in the EU, 2 outside the EU.
    /// </summary>
    public int CustomerKind { get; set; }

    public string? CustomerReference { get; set; }

    public string? Notes { get; set; }

    public int Id { get; private set; }

    public string FullNumber { get; private set; } = string.Empty;

    public bool Approved { get; private set; }

    public decimal Net { get; private set; }

    public decimal Gross { get; private set; }

    public void SetAttribute(string code, string value) => _attributes[code] = value;

    /// <summary>
    /// The line's value is quantity x price less the discount (in percent), rounded to grosze; the
    /// definition says whether that value is net or gross, and the product's VAT gives the other.
    /// </summary>
    public void AddLine(Product product, decimal quantity, decimal price, decimal discount)
    {
        var value = Math.Round(quantity * price * (1 - (discount / 100m)), 2);
        var fromGross = definition.CalculationMode == 2;
        Net += fromGross ? Math.Round(value / (1 + product.VatRate), 2) : value;
        Gross += fromGross ? value : Math.Round(value * (1 + product.VatRate), 2);
    }

    public void Save(bool approved)
    {
        Approved = approved;
        Id = Application.Next(nameof(Document));
        FullNumber = $"{definition.Symbol}/{Application.Next(definition.Symbol)}/{DateTime.Now.Year}";
    }
}
