/*
 * Adapts order creation to a COM-based ERP, running the facade's connection check and order
 * creation on one dedicated worker thread. Initialize validates the configuration and inspects the
 * runtime before starting the StaWorker, so the other operations work only after a successful
 * Initialize and before Dispose. Each operation queues its facade call through StaWorker.Invoke
 * and blocks until the worker returns a result or an exception.
 */
using System.Collections.Concurrent;
using System.Reflection;
using LordaNex.Sync.Contracts;

namespace LordaNex.Optima.Adapter;

public sealed class OptimaOrderAdapter : IErpOrderAdapter
{
    private readonly string _installationPath;
    private readonly IOptimaComFacade _comFacade;
    private ErpAdapterConfiguration? _configuration;
    private StaWorker? _worker;
    private bool _disposed;

    public OptimaOrderAdapter(string installationPath)
        : this(installationPath, new LateBoundOptimaComFacade())
    {
    }

    public OptimaOrderAdapter(string installationPath, IOptimaComFacade comFacade)
    {
        ArgumentNullException.ThrowIfNull(comFacade);
        // Resolves a relative path against the current directory once, so later directory changes
        // don't affect which installation is inspected.
        _installationPath = Path.GetFullPath(installationPath);
        _comFacade = comFacade;
    }

    public ErpAdapterInfo Initialize(ErpAdapterConfiguration configuration)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The worker is created last, so it doubles as the initialized flag; a failed validation
        // or inspection leaves it null and Initialize can be retried.
        if (_worker is not null)
        {
            throw new InvalidOperationException("Adapter Optimy został już zainicjalizowany.");
        }

        ValidateConfiguration(configuration);
        // Runs on the caller's thread, not the worker thread, and before any state is stored.
        var runtime = _comFacade.InspectRuntime(_installationPath);
        _configuration = configuration;
        _worker = new StaWorker();

        return new ErpAdapterInfo(
            GetAssemblyVersion(typeof(OptimaOrderAdapter).Assembly),
            "Comarch ERP Optima",
            runtime.ErpVersion,
            configuration.Connection.DatabaseName,
            ["price_netto", "price_brutto", "multi_currency", "international_orders", "extraFields", "Buffer", "Approved", "COM STA"],
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["COM ProgID"] = runtime.ComProgId,
                ["Process bitness"] = runtime.ProcessArchitecture,
                ["Save mode"] = configuration.SaveMode.ToString()
            });
    }

    public void CheckConnection()
    {
        var configuration = GetConfiguration();
        // Invoke needs a result type, so the delegate returns a placeholder true; a facade
        // exception reaches the caller of CheckConnection.
        GetWorker().Invoke(() =>
        {
            _comFacade.CheckConnection(configuration);
            return true;
        });
    }

    public OrderResult CreateOrder(OrderRequest request)
    {
        var configuration = GetConfiguration();
        // Line errors are checked before any COM work is queued; for errors "a" and "b" the
        // message is "a | b" and the full list goes under "errors".
        var errors = OrderValidator.Validate(request);
        if (errors.Count > 0)
        {
            throw new ErpOperationException(
                "eu.lordanex.erp.invalid_order_lines",
                string.Join(" | ", errors),
                new Dictionary<string, object?>(StringComparer.Ordinal) { ["errors"] = errors });
        }

        return GetWorker().Invoke(() => _comFacade.CreateOrder(configuration, request));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // _configuration is kept, so after Dispose the operations fail in GetWorker with
        // InvalidOperationException rather than ObjectDisposedException.
        _worker?.Dispose();
        _worker = null;
    }

    public static decimal SelectUnitPrice(int documentCalculationMode, OrderLineRequest line, int index)
    {
        var value = documentCalculationMode == 2 ? line.UnitPriceGross : line.UnitPriceNet;
        var optimaField = documentCalculationMode == 2 ? "price_brutto" : "price_netto";
        if (value is null)
        {
            throw new ErpOperationException(
                "eu.lordanex.erp.invalid_order_lines",
                $"lines[{index}].{optimaField} jest wymagane przez wybraną definicję dokumentu.",
                new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["line"] = index,
                    ["requiredField"] = optimaField
                });
        }

        return value.Value;
    }

    private static void ValidateConfiguration(ErpAdapterConfiguration configuration)
    {
        // All failures are collected, so one exception reports every missing setting at once.
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(configuration.Connection.DatabaseName))
        {
            errors.Add("Nazwa firmy/bazy Optimy jest wymagana.");
        }

        if (string.IsNullOrWhiteSpace(configuration.Connection.OperatorName))
        {
            errors.Add("Operator Optimy jest wymagany.");
        }

        if (string.IsNullOrWhiteSpace(configuration.DocumentDefinition))
        {
            errors.Add("Definicja dokumentu Optimy jest wymagana.");
        }

        // The warehouse code must parse as an int above zero: "12" passes, while "0", "-5", "A1"
        // and null fail.
        if (!int.TryParse(configuration.DefaultWarehouseCode, out var warehouseId) || warehouseId <= 0)
        {
            errors.Add("optima.defaultWarehouseId musi być dodatnim identyfikatorem liczbowym.");
        }

        if (errors.Count > 0)
        {
            throw new ErpOperationException("eu.lordanex.erp.configuration_error", string.Join(" | ", errors));
        }
    }

    private ErpAdapterConfiguration GetConfiguration()
        => _configuration ?? throw new InvalidOperationException("Adapter Optimy nie został zainicjalizowany.");

    private StaWorker GetWorker()
        => _worker ?? throw new InvalidOperationException("Wątek COM Optimy nie został uruchomiony.");

    private static string GetAssemblyVersion(Assembly assembly)
        => assembly.GetName().Version?.ToString() ?? "unknown";
}

internal sealed class StaWorker : IDisposable
{
    private readonly BlockingCollection<IWorkItem> _queue = new();
    private readonly Thread _thread;
    private bool _disposed;

    public StaWorker()
    {
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "LordaNex Optima COM STA"
        };
        // COM objects of this ERP need a single-threaded apartment, and the state must be set
        // before Start or it is rejected. Apartments exist only on Windows; elsewhere setting one throws.
        if (OperatingSystem.IsWindows())
        {
            _thread.SetApartmentState(ApartmentState.STA);
        }
        _thread.Start();
    }

    public T Invoke<T>(Func<T> action)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var item = new WorkItem<T>(action);
        _queue.Add(item);
        // Blocks the calling thread until the worker has run the item; GetResult rethrows the
        // delegate's own exception, not an AggregateException.
        return item.Task.GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Lets the worker finish items already queued and then leave its loop, while the _disposed
        // flag refuses new Invoke calls.
        _queue.CompleteAdding();
        // The queue is disposed only if the thread ends within 30 seconds, since otherwise it may
        // still be enumerating it.
        if (_thread.Join(TimeSpan.FromSeconds(30)))
        {
            _queue.Dispose();
        }
    }

    private void Run()
    {
        // Blocks while the queue is empty and ends only after CompleteAdding, once the queue is
        // drained.
        foreach (var item in _queue.GetConsumingEnumerable())
        {
            item.Execute();
        }
    }

    private interface IWorkItem
    {
        void Execute();
    }

    private sealed class WorkItem<T>(Func<T> action) : IWorkItem
    {
        private readonly TaskCompletionSource<T> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<T> Task => _completion.Task;

        public void Execute()
        {
            try
            {
                _completion.SetResult(action());
            }
            catch (Exception ex)
            {
                _completion.SetException(ex);
            }
        }
    }
}
