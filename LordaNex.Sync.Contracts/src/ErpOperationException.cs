/*
 * Failure raised for an ERP operation, carrying an error URI and a details map along with the
 * message and optional cause.
 */
namespace LordaNex.Sync.Contracts;

public class ErpOperationException : Exception
{
    public ErpOperationException(
        string errorUri,
        string message,
        IReadOnlyDictionary<string, object>? details = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorUri = errorUri;
        // A null details argument becomes an empty dictionary, so Details is never null.
        Details = details ?? new Dictionary<string, object>();
    }

    public string ErrorUri { get; }
    public IReadOnlyDictionary<string, object> Details { get; }
}
