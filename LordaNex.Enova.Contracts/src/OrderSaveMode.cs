/*
 * Buffer is zero, so it is the value of default(OrderSaveMode).
 */
namespace LordaNex.Enova.Contracts;

public enum OrderSaveMode
{
    Buffer = 0,
    Approved = 1,
}
