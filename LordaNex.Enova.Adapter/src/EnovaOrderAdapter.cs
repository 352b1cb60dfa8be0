/*
 * Creates enova365 sales orders from an OrderRequest and reports on the enova365 runtime and
 * database it uses. Initialize must run first: it validates the configuration, loads the Soneta
 * runtime once per process and registers the database, storing the configuration and database in
 * fields. CheckConnection and CreateOrder read those fields and throw InvalidOperationException
 * while they are unset. CreateOrder validates the request, logs in, opens a writable session and
 * hands it to CreateOrderInSession. That method resolves the reference data, builds the document
 * in an edit transaction, saves the session and returns the totals.
 */
using System.Reflection;
using Microsoft.Data.SqlClient;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Core;
using Soneta.CRM;
using Soneta.Handel;
using Soneta.Kasa;
using Soneta.Magazyny;
using Soneta.Start;
using Soneta.Tools;
using Soneta.Towary;
using Soneta.Types;
using Soneta.Waluty;
using LordaNex.Sync.Contracts;

namespace LordaNex.Enova.Adapter;

/// <summary>
/// Adapter enova365 tworzący zamówienia sprzedaży w bazie Enovy.
/// </summary>
public sealed class EnovaOrderAdapter : IErpOrderAdapter
{
    /// <summary>
    /// Process-wide guard shared by every adapter instance, so the Soneta runtime is loaded at most
    /// once even when several adapters initialise concurrently.
    /// </summary>
    private static readonly object RuntimeLock = new();
    private static bool _runtimeLoaded;

    /// <summary>
    /// Both fields stay null until Initialize succeeds, and the public operations check them before
    /// any login.
    /// </summary>
    private ErpAdapterConfiguration? _configuration;
    private Database? _database;

    /// <inheritdoc />
    /// <summary>
    /// Adapter wymaga dostępnej instalacji enova365 i wczytuje runtime Sonety.
    /// </summary>
    public ErpAdapterInfo Initialize(ErpAdapterConfiguration configuration)
    {
        // Validation runs before the runtime load, so a bad configuration fails with
        // configuration_error without touching Soneta.
        ValidateConfiguration(configuration);
        EnsureRuntimeLoaded();

        // A failure in RegisterDatabase or in parsing the connection string leaves both fields
        // unassigned, because _configuration is only set after this line.
        _database = RegisterDatabase(configuration.Connection);
        _configuration = configuration;

        // "Buffer" and "Approved" match the two save modes that CreateOrderInSession maps to a
        // document state.
        var capabilities = new List<string>
        {
            "multi_currency",
            "international_orders",
            "price_netto",
            "Buffer",
            "Approved"
        };

        // Ordinal keys make lookups on these detail names exact and case-sensitive.
        var details = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Soneta.Business version"] = GetAssemblyVersion(typeof(Session).Assembly),
            ["Soneta.Handel version"] = GetAssemblyVersion(typeof(HandelModule).Assembly),
            ["Save mode"] = configuration.SaveMode.ToString()
        };

        return new ErpAdapterInfo(
            AdapterVersion: GetAssemblyVersion(typeof(EnovaOrderAdapter).Assembly),
            ErpName: "enova365",
            ErpVersion: GetAssemblyVersion(typeof(Session).Assembly),
            DatabaseName: configuration.Connection.DatabaseName,
            Capabilities: capabilities,
            Details: details
        );
    }

    /// <inheritdoc />
    /// <summary>
    /// Loguje operatora enova365, tworzy sesję i kończy ją bez zapisu.
    /// </summary>
    public void CheckConnection()
    {
        var configuration = _configuration
            ?? throw new InvalidOperationException("Adapter Enovy nie został zainicjalizowany.");
        var database = _database
            ?? throw new InvalidOperationException("Połączenie z bazą Enovy nie zostało zainicjalizowane.");

        // The login and read-only session exist only to prove that credentials work, and they are
        // disposed at once in reverse order. Any failure, including runtime errors, is reported as
        // connection_error.
        try
        {
            using var state = SessionState.Create().Attach();
            using var login = database.Login(
                false,
                configuration.Connection.OperatorName,
                configuration.Connection.Password);
            using var session = login.CreateSession(
                readOnly: true,
                forceBusinessRelease: false,
                comment: "LordaNex Enova Sync check");
        }
        catch (Exception exception)
        {
            throw new ErpOperationException(
                "eu.lordanex.erp.connection_error",
                $"Nie udało się zalogować do bazy '{configuration.Connection.DatabaseName}': {exception.Message}",
                innerException: exception);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
    }

    /// <inheritdoc />
    /// <summary>
    /// Tworzy zamówienie sprzedaży w enova365 w sesji z granularną granicą Logout transakcji.
    /// </summary>
    public OrderResult CreateOrder(OrderRequest request)
    {
        var configuration = _configuration
            ?? throw new InvalidOperationException("Adapter Enovy nie został zainicjalizowany.");
        var database = _database
            ?? throw new InvalidOperationException("Połączenie z bazą Enovy nie zostało zainicjalizowane.");

        // Request validation happens before any login, so invalid lines cost no session. The
        // messages are joined with " | " for the text and also kept as a list under "errors".
        var validationErrors = OrderValidator.Validate(request);
        if (validationErrors.Count > 0)
        {
            throw new ErpOperationException(
                "eu.lordanex.erp.invalid_order_lines",
                string.Join(" | ", validationErrors),
                new Dictionary<string, object?>
                {
                    ["errors"] = validationErrors
                });
        }

        // ErpOperationException passes through unchanged so that specific codes such as
        // product_not_found reach the caller; any other exception is wrapped as
        // eu.lordanex.erp.error.
        try
        {
            Verbose(configuration.VerboseLogging, "Enova: przygotowanie stanu sesji.");
            using var state = SessionState.Create().Attach();

            Verbose(
                configuration.VerboseLogging,
                $"Enova: logowanie operatora '{configuration.Connection.OperatorName}' do bazy " +
                $"'{configuration.Connection.DatabaseName}'.");
            using var login = database.Login(
                false,
                configuration.Connection.OperatorName,
                configuration.Connection.Password);
            // The session must be writable because CreateOrderInSession adds rows and calls Save.
            // When this method returns, the using declarations dispose the session, then the
            // login, then the state.
            using var session = login.CreateSession(
                readOnly: false,
                forceBusinessRelease: false,
                comment: "LordaNex Enova Sync");
            Verbose(configuration.VerboseLogging, "Enova: utworzono sesję zapisu.");

            return CreateOrderInSession(session, request, configuration.VerboseLogging);
        }
        catch (ErpOperationException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new ErpOperationException(
                "eu.lordanex.erp.error",
                $"Nie udało się utworzyć zamówienia w bazie '{configuration.Connection.DatabaseName}': {exception.Message}",
                new Dictionary<string, object?> { ["message"] = exception.Message },
                exception);
        }
    }

    /// <summary>
    /// Reference data is resolved in a fixed order: currency, document definition, customer and
    /// warehouse. Each miss throws a specific code before the edit transaction starts. Product
    /// lookups happen per line inside the transaction, so a missing product leaves the transaction
    /// uncommitted and Save is never reached.
    /// </summary>
    private static OrderResult CreateOrderInSession(
        Session session,
        OrderRequest request,
        bool verboseLogging)
    {
        Verbose(verboseLogging, "Enova: pobieranie modułów Handel, CRM, Towary i Magazyny.");
        var handel = HandelModule.GetInstance(session);
        var crm = CRMModule.GetInstance(session);
        var towary = TowaryModule.GetInstance(session);
        var magazyny = MagazynyModule.GetInstance(session).Magazyny;

        // The lookups are by exact key, and a null result is treated as not found.
        var currency = WalutyModule.GetInstance(session).Waluty.WgSymbolu[request.CurrencyIso];
        if (currency == null)
        {
            throw new ErpOperationException(
                "eu.lordanex.erp.currency_not_found",
                $"Nie znaleziono waluty '{request.CurrencyIso}'.",
                new Dictionary<string, object?> { ["currency_iso"] = request.CurrencyIso });
        }

        var documentDefinition = handel.DefDokHandlowych.WgSymbolu[request.DocumentDefinition];
        if (documentDefinition == null)
        {
            throw new ErpOperationException(
                "eu.lordanex.erp.document_definition_not_found",
                $"Nie znaleziono definicji dokumentu '{request.DocumentDefinition}'.",
                new Dictionary<string, object?> { ["documentDefinition"] = request.DocumentDefinition });
        }

        Verbose(verboseLogging, $"Enova: znaleziono definicję dokumentu '{documentDefinition.Symbol}'.");

        var customer = crm.Kontrahenci.WgKodu[request.CustomerCode];
        if (customer == null)
        {
            throw new ErpOperationException(
                "eu.lordanex.company_not_found",
                $"Nie znaleziono kontrahenta o kodzie '{request.CustomerCode}'.",
                new Dictionary<string, object?> { ["companyErpId"] = request.CustomerCode });
        }

        Verbose(verboseLogging, $"Enova: znaleziono kontrahenta '{customer.Kod}'.");

        // A blank warehouse code selects the company's standard warehouse. Otherwise the trimmed
        // code is compared case-insensitively with the granted warehouses and the first match
        // wins, so " mag1 " selects a warehouse with symbol "MAG1".
        var warehouse = string.IsNullOrWhiteSpace(request.WarehouseCode)
            ? magazyny.StandardowyMagazyn
            : magazyny.GetGrantedView().Cast<Magazyn>().FirstOrDefault(candidate =>
                string.Equals(candidate.Symbol, request.WarehouseCode.Trim(), StringComparison.OrdinalIgnoreCase));
        if (warehouse == null)
        {
            // The message depends on which branch failed, while the details always carry the
            // untrimmed code from the request, which may be null or blank.
            throw new ErpOperationException(
                "eu.lordanex.erp.warehouse_not_found",
                string.IsNullOrWhiteSpace(request.WarehouseCode)
                    ? "Nie znaleziono standardowego magazynu firmy."
                    : $"Nie znaleziono magazynu o symbolu '{request.WarehouseCode.Trim()}'.",
                new Dictionary<string, object?> { ["warehouseErpId"] = request.WarehouseCode });
        }

        Verbose(verboseLogging, $"Enova: wybrano magazyn '{warehouse.Symbol}'.");

        DokumentHandlowy document;
        Verbose(verboseLogging, "Enova: rozpoczęcie transakcji edycyjnej.");
        // Every change to the document and its positions sits inside this edit transaction.
        // Leaving the block through an exception, before Commit, discards them.
        using (var transaction = session.Logout(true))
        {
            document = session.AddRow(new DokumentHandlowy());
            document.Definicja = documentDefinition;
            document.Kontrahent = customer;
            document.Magazyn = warehouse;
            document.DaneKontrahenta.RodzajPodmiotu = GetCustomerType(request);
            // A zero gross value in the request currency puts the header in the same currency as
            // the line prices set below.
            document.BruttoCy = new Currency(0m, request.CurrencyIso);
            Verbose(verboseLogging, "Enova: dodano nagłówek dokumentu.");

            // Blank references leave the foreign number untouched, and the result later reports
            // whatever value the document holds.
            if (!string.IsNullOrWhiteSpace(request.CustomerReference))
            {
                document.Obcy.Numer = request.CustomerReference.Trim();
            }

            if (!string.IsNullOrWhiteSpace(request.Notes))
            {
                // Clearing first makes the description a single line holding the trimmed note
                // instead of adding to existing text.
                document.Opis.Clear();
                document.Opis.Add(request.Notes.Trim());
            }

            for (var lineIndex = 0; lineIndex < request.Items.Count; lineIndex++)
            {
                var line = request.Items[lineIndex];
                Verbose(
                    verboseLogging,
                    $"Enova: pozycja {lineIndex + 1}/{request.Items.Count}, wyszukiwanie towaru '{line.ProductCode}'.");
                var product = towary.Towary.WgKodu[line.ProductCode];
                if (product == null)
                {
                    throw new ErpOperationException(
                        "eu.lordanex.product_not_found",
                        $"Nie znaleziono towaru o kodzie '{line.ProductCode}'.",
                        new Dictionary<string, object?> { ["symbol"] = line.ProductCode });
                }

                // The position is added to the session before its price is checked, so a missing
                // price on a later line throws after rows exist. The uncommitted transaction is
                // then discarded.
                var position = session.AddRow(new PozycjaDokHandlowego(document));
                position.Towar = product;
                // The decimal quantity is converted to double for Soneta's Quantity, so very
                // precise quantities may be rounded.
                position.Ilosc = new Quantity((double)line.Quantity);
                // A missing net price throws with a zero-based index, so the third line reports
                // lines[2].price_netto.
                position.Cena = new DoubleCy(
                    line.UnitPriceNet
                        ?? throw new ErpOperationException(
                            "eu.lordanex.erp.invalid_order_lines",
                            $"lines[{lineIndex}].price_netto jest wymagane przez enova365."),
                    request.CurrencyIso);

                // Discount arrives on a 0–100 scale and Percent takes a fraction, so a discount of
                // 15 becomes 0.15.
                position.UstawRabat(new Percent(line.Discount / 100m), true);
                Verbose(verboseLogging, $"Enova: dodano pozycję {lineIndex + 1}.");
            }

            // The state is set only after all lines are added. Any save mode other than Buffer or
            // Approved throws here, before Commit, so nothing is kept.
            document.Stan = request.SaveMode switch
            {
                OrderSaveMode.Buffer => StanDokumentuHandlowego.Bufor,
                OrderSaveMode.Approved => StanDokumentuHandlowego.Zatwierdzony,
                _ => throw new ErpOperationException(
                    "eu.lordanex.erp.invalid_order",
                    $"Nieobsługiwany tryb zapisu: {request.SaveMode}.")
            };

            Verbose(verboseLogging, $"Enova: ustawiono stan dokumentu na {request.SaveMode}.");
            transaction.Commit();
            Verbose(verboseLogging, "Enova: zatwierdzono transakcję edycyjną.");
        }

        Verbose(verboseLogging, "Enova: wykonywanie session.Save().");
        // Save writes the committed changes to the database, and the full number and ID are read
        // only afterwards.
        session.Save();
        Verbose(
            verboseLogging,
            $"Enova: session.Save() zakończone; numer={document.Numer.Pelny}, ID={document.ID}.");
        // VAT is not read from the document but derived as gross minus net. With a net of 100.00
        // and a gross of 123.00, the result reports a VAT of 23.00.
        var totalNet = document.Suma.NettoCy.Value;
        var totalGross = document.BruttoCy.Value;

        return new OrderResult(
            Id: document.ID,
            Number: document.Numer.Pelny.ToString(),
            SaveMode: request.SaveMode,
            CustomerCode: customer.Kod,
            WarehouseCode: warehouse.Symbol,
            CustomerReference: document.Obcy.Numer,
            LineCount: request.Items.Count,
            Net: totalNet,
            Vat: totalGross - totalNet,
            Gross: totalGross,
            HasDiscount: request.Items.Any(item => item.Discount > 0)
        );
    }

    /// <summary>
    /// Jawnie mapuje dostarczoną przez sync-agent informację o zagranicznym i unijnym nabywcy.
    /// </summary>
    internal static RodzajPodmiotu GetCustomerType(OrderRequest request)
    {
        // The EU flag is read only for international companies, so a domestic company with
        // CompanyIsInEuropeanUnion set still maps to Krajowy.
        if (!request.CompanyIsInternational)
        {
            return RodzajPodmiotu.Krajowy;
        }

        return request.CompanyIsInEuropeanUnion
            ? RodzajPodmiotu.Zagraniczny_WspolnotaUE
            : RodzajPodmiotu.Zagraniczny;
    }

    /// <summary>
    /// Uses double-checked locking. The unlocked read skips the lock once loading has succeeded,
    /// and the second check stops a thread that waited on the lock from loading again.
    /// </summary>
    private static void EnsureRuntimeLoaded()
    {
        if (_runtimeLoaded)
        {
            return;
        }

        lock (RuntimeLock)
        {
            if (_runtimeLoaded)
            {
                return;
            }

            var loader = new Loader
            {
                WithUI = false,
                WithNet = false,
                WithExtra = false,
                WithExtensions = false,
                CheckWinForms = false
            };
            loader.UseCurrentDllsAsInstallation(true);
            loader.Load();

            // Loader errors are collected rather than thrown by Load, so they are checked
            // explicitly and joined into one runtime_error.
            var loaderErrors = Loader.GetListOfErrors();
            if (loaderErrors.Count > 0)
            {
                throw new ErpOperationException(
                    "eu.lordanex.erp.runtime_error",
                    "Loader enova365 zgłosił błędy: " + string.Join(" | ", loaderErrors));
            }

            // The flag is set only after a load with no errors, so a failed load is attempted
            // again by the next Initialize.
            _runtimeLoaded = true;
        }
    }

    /// <summary>
    /// An existing database registered under the same name is removed first, so initialising again
    /// replaces it with the new connection settings.
    /// </summary>
    private static Database RegisterDatabase(ErpConnectionOptions connection)
    {
        var application = BusApplication.Instance;
        var existing = application[connection.DatabaseName, false];
        if (existing != null)
        {
            application.Remove(existing, false);
        }

        var database = CreateDatabase(connection);
        application.Add(database, false);
        return database;
    }

    private static MsSqlDatabase CreateDatabase(ErpConnectionOptions connection)
    {
        // SqlConnectionStringBuilder throws ArgumentException on a malformed string, and
        // Initialize does not wrap that exception.
        var settings = ParseSqlConnectionString(connection.SqlConnectionString);

        // The parsed parts fill the individual properties, and the full original string is also
        // passed, with UseConnectionString set.
        return new MsSqlDatabase
        {
            Name = connection.DatabaseName,
            Active = true,
            Server = settings.DataSource,
            DatabaseName = settings.InitialCatalog,
            User = settings.UserID,
            Password = settings.Password,
            Trusted = settings.IntegratedSecurity,
            TrustServerCertificate = settings.TrustServerCertificate,
            UseConnectionString = true,
            ConnectionString = connection.SqlConnectionString
        };
    }

    private static SqlConnectionSettings ParseSqlConnectionString(string connectionString)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);

        return new SqlConnectionSettings(
            DataSource: builder.DataSource,
            InitialCatalog: builder.InitialCatalog,
            UserID: builder.UserID,
            Password: builder.Password,
            IntegratedSecurity: builder.IntegratedSecurity,
            TrustServerCertificate: builder.TrustServerCertificate);
    }

    private static void ValidateConfiguration(ErpAdapterConfiguration configuration)
    {
        // Every check runs, so one configuration_error lists all missing settings joined with " |
        // ".
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(configuration.Connection.DatabaseName))
        {
            errors.Add("Nazwa bazy enova365 jest wymagana.");
        }

        if (string.IsNullOrWhiteSpace(configuration.Connection.OperatorName))
        {
            errors.Add("Nazwa operatora enova365 jest wymagana.");
        }

        if (string.IsNullOrWhiteSpace(configuration.Connection.SqlConnectionString))
        {
            errors.Add("Connection string SQL dla bazy Enovy jest wymagany.");
        }

        if (string.IsNullOrWhiteSpace(configuration.DocumentDefinition))
        {
            errors.Add("Definicja dokumentu jest wymagana.");
        }

        if (errors.Count > 0)
        {
            throw new ErpOperationException(
                "eu.lordanex.erp.configuration_error",
                string.Join(" | ", errors));
        }
    }

    /// <summary>
    /// Assemblies without a version number report "unknown" instead of throwing.
    /// </summary>
    private static string GetAssemblyVersion(Assembly assembly) =>
        assembly.GetName().Version?.ToString() ?? "unknown";

    private static void Verbose(bool enabled, string message)
    {
        // When disabled, the message string has still been built by the caller, but nothing is
        // written.
        if (enabled)
        {
            Console.WriteLine($"[verbose] {message}");
        }
    }

    /// <summary>
    /// Holds the parsed connection-string parts. The text fields are nullable because the builder
    /// may return empty or missing values.
    /// </summary>
    private sealed record SqlConnectionSettings(
        string? DataSource,
        string? InitialCatalog,
        string? UserID,
        string? Password,
        bool IntegratedSecurity,
        bool TrustServerCertificate);
}
