/*
 * Drives the ERP's COM library late-bound. InspectRuntime loads the library from the installation
 * folder, finds the application class in it and keeps that type in _applicationType.
 * CheckConnection and CreateOrder get a logged-in instance through Login, which needs that type,
 * so InspectRuntime has to succeed first or they fail with InvalidOperationException. CreateOrder
 * looks up the customer, warehouse, definition and every product, fills a new document, saves it
 * and turns its totals into an OrderResult, and logs out whether it succeeds or fails. Failed
 * lookups and failed ERP calls reach the caller as ErpOperationException with an error URI and a
 * details dictionary.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using LordaNex.Sync.Contracts;

namespace LordaNex.Optima.Adapter;

/// <summary>
/// Reaches the ERP's COM library without a compile-time reference: the library is loaded from the
/// installation folder, and its objects are created by reflection and called late-bound.
/// </summary>
public sealed class LateBoundOptimaComFacade : IOptimaComFacade
{
    private const string ComLibraryFileName = "OptimaCom.dll";
    /// <summary>
    /// Used as the type's full name inside the loaded assembly (GetType) and reported back in
    /// OptimaRuntimeInfo.
    /// </summary>
    private const string ComProgId = "OptimaCom.Application";
    /// <summary>
    /// Null until InspectRuntime succeeds. Each successful inspection replaces it, and a failed
    /// GetType throws before the assignment, so the previous value stays.
    /// </summary>
    private Type? _applicationType;

    public OptimaRuntimeInfo InspectRuntime(string installationPath)
    {
        var libraryPath = Path.Combine(installationPath, ComLibraryFileName);
        // The message tells a missing installation folder apart from a folder without the library.
        // In both cases the details carry the full library path.
        if (!File.Exists(libraryPath))
        {
            throw new ErpOperationException(
                "eu.lordanex.erp.runtime_error",
                Directory.Exists(installationPath)
                    ? $"W katalogu Optimy '{installationPath}' brakuje biblioteki {ComLibraryFileName}."
                    : $"Nie znaleziono katalogu instalacji Optimy: {installationPath}",
                new Dictionary<string, object?>(StringComparer.Ordinal) { ["path"] = libraryPath });
        }

        // Exceptions raised while loading the file are not wrapped in ErpOperationException.
        var library = Assembly.LoadFrom(libraryPath);
        _applicationType = library.GetType(ComProgId)
            ?? throw new ErpOperationException(
                "eu.lordanex.erp.runtime_error",
                $"Biblioteka '{libraryPath}' nie udostępnia klasy {ComProgId}.");
        // A library without a version is reported as "unknown". The architecture is that of the
        // current process, not of the library.
        return new OptimaRuntimeInfo(
            library.GetName().Version?.ToString() ?? "unknown",
            ComProgId,
            RuntimeInformation.ProcessArchitecture.ToString());
    }

    public void CheckConnection(ErpAdapterConfiguration configuration)
    {
        // A full login followed by an immediate logout. A failed login surfaces as Login's
        // connection_error.
        Login(configuration).Logout();
    }

    public OrderResult CreateOrder(ErpAdapterConfiguration configuration, OrderRequest request)
    {
        // Login is outside the try, so its connection_error goes straight to the caller and no
        // Logout is attempted for an instance that never logged in.
        var application = Login(configuration);
        try
        {
            var customer = application.FindCustomer(request.CustomerCode) ?? throw new ErpOperationException(
                "eu.lordanex.company_not_found",
                $"Nie znaleziono kontrahenta o kodzie '{request.CustomerCode}'.",
                new Dictionary<string, object?> { ["companyErpId"] = request.CustomerCode });

            // A blank request warehouse falls back to the configured default, and a given one is
            // trimmed: " 12 " becomes "12".
            var warehouseCode = string.IsNullOrWhiteSpace(request.WarehouseCode)
                ? configuration.DefaultWarehouseCode
                : request.WarehouseCode.Trim();
            // Warehouses are looked up by numeric id. A code that does not parse as int, such as
            // "MAG1", gives warehouse_not_found without calling FindWarehouse.
            var warehouse = (int.TryParse(warehouseCode, out var warehouseId) ? application.FindWarehouse(warehouseId) : null)
                ?? throw new ErpOperationException(
                    "eu.lordanex.erp.warehouse_not_found",
                    $"Nie znaleziono magazynu o identyfikatorze '{warehouseCode}'.",
                    new Dictionary<string, object?> { ["warehouseErpId"] = warehouseCode });

            var definition = application.FindDefinition(request.DocumentDefinition) ?? throw new ErpOperationException(
                "eu.lordanex.erp.document_definition_not_found",
                $"Nie znaleziono definicji dokumentu '{request.DocumentDefinition}'.",
                new Dictionary<string, object?> { ["documentDefinition"] = request.DocumentDefinition });
            // The dynamic value is converted to int at run time, and a failed conversion ends as
            // erp.error. It is read once and passed to SelectUnitPrice for every line, with the
            // line and its index.
            int calculationMode = definition.CalculationMode;

            var document = application.NewDocument(definition);
            document.Customer = customer;
            document.Warehouse = warehouse;
            document.Currency = request.CurrencyIso;
            // 0 for a domestic customer, 1 for an international one in the EU and 2 for one
            // outside it. The EU flag counts only when the customer is international.
            document.CustomerKind = request.CompanyIsInternational ? (request.CompanyIsInEuropeanUnion ? 1 : 2) : 0;
            document.CustomerReference = request.CustomerReference;
            document.Notes = request.Notes;
            foreach (var field in request.ExtraFields)
            {
                document.SetAttribute(field.Key, field.Value);
            }

            // The first unknown product stops the order with product_not_found before Save is
            // reached. The details name it under "symbol", the wire name of the line field.
            for (var index = 0; index < request.Items.Count; index++)
            {
                var line = request.Items[index];
                var product = application.FindProduct(line.ProductCode) ?? throw new ErpOperationException(
                    "eu.lordanex.product_not_found",
                    $"Nie znaleziono towaru o kodzie '{line.ProductCode}'.",
                    new Dictionary<string, object?> { ["symbol"] = line.ProductCode });
                document.AddLine(
                    product,
                    line.Quantity,
                    OptimaOrderAdapter.SelectUnitPrice(calculationMode, line, index),
                    line.Discount);
            }

            // Only OrderSaveMode.Approved passes true; every other mode saves with false.
            document.Save(request.SaveMode == OrderSaveMode.Approved);
            // Totals are read after Save. VAT is derived as gross minus net: net 100.00 and gross
            // 123.00 give 23.00.
            decimal net = document.Net;
            decimal gross = document.Gross;
            // The last field is true when any request line has a discount above zero, whatever the
            // ERP applied.
            return new OrderResult(
                (int)document.Id,
                (string)document.FullNumber,
                request.SaveMode,
                request.CustomerCode,
                warehouseCode,
                request.CustomerReference,
                request.Items.Count,
                net,
                gross - net,
                gross,
                request.Items.Any(item => item.Discount > 0));
        }
        catch (ErpOperationException)
        {
            // Lookup errors raised above pass through unchanged, so the generic catch below does
            // not rewrap them as erp.error.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure, including dynamic binding errors, becomes erp.error naming the
            // company, with the original exception kept as the inner one.
            throw new ErpOperationException(
                "eu.lordanex.erp.error",
                $"Nie udało się utworzyć zamówienia w firmie '{configuration.Connection.DatabaseName}': {exception.Message}",
                new Dictionary<string, object?> { ["message"] = exception.Message },
                exception);
        }
        finally
        {
            // Runs after success and after every failure once login has worked.
            application.Logout();
        }
    }

    private dynamic Login(ErpAdapterConfiguration configuration)
    {
        // Thrown outside the try, so a skipped InspectRuntime gives a plain
        // InvalidOperationException rather than connection_error.
        var type = _applicationType
            ?? throw new InvalidOperationException("Środowisko Optimy nie zostało sprawdzone (InspectRuntime).");
        try
        {
            // A new application object is created for every call; nothing is cached between calls.
            dynamic application = Activator.CreateInstance(type)!;
            application.Login(
                configuration.Connection.OperatorName,
                configuration.Connection.Password,
                configuration.Connection.DatabaseName);
            return application;
        }
        catch (Exception exception)
        {
            // Activator.CreateInstance wraps a constructor's exception in
            // TargetInvocationException. Unwrapping it puts the real cause in both the message and
            // the inner exception.
            var reason = (exception as TargetInvocationException)?.InnerException ?? exception;
            throw new ErpOperationException(
                "eu.lordanex.erp.connection_error",
                $"Nie udało się zalogować do firmy '{configuration.Connection.DatabaseName}': {reason.Message}",
                new Dictionary<string, object?> { ["database"] = configuration.Connection.DatabaseName },
                reason);
        }
    }
}
