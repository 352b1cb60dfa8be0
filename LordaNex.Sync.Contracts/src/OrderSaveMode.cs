/*
 * Where an order is saved; Buffer is the OrderRequest default.
 */
namespace LordaNex.Sync.Contracts;

public enum OrderSaveMode
{
    Buffer,
    Approved
}
