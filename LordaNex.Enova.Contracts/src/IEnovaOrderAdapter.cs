/*
 * Initialize takes an EnovaAdapterConfiguration and reports EnovaAdapterInfo; CreateOrder maps an
 * OrderRequest to an OrderResult.
 */
namespace LordaNex.Enova.Contracts;

public interface IEnovaOrderAdapter
{
    EnovaAdapterInfo Initialize(EnovaAdapterConfiguration configuration);
    OrderResult CreateOrder(OrderRequest request);
}
