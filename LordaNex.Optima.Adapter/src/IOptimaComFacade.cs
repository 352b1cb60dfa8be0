/*
 * Declares the COM-facing ERP operations the order adapter calls: runtime inspection, connection
 * check and order creation.
 */
using LordaNex.Sync.Contracts;

namespace LordaNex.Optima.Adapter;

public interface IOptimaComFacade
{
    OptimaRuntimeInfo InspectRuntime(string installationPath);
    void CheckConnection(ErpAdapterConfiguration configuration);
    OrderResult CreateOrder(ErpAdapterConfiguration configuration, OrderRequest request);
}
