/*
 * Adds an error URI and optional key-value details to the message, so callers can classify a
 * failure without parsing its text.
 */
namespace LordaNex.Enova.Contracts;

public sealed class EnovaOperationException : Exception
{
    public EnovaOperationException(
        string errorUri,
        string message,
        IReadOnlyDictionary<string, object?>? details = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorUri = errorUri;
        // A null details argument becomes an empty dictionary, so Details is never null.
        Details = details ?? new Dictionary<string, object?>();
    }

    public string ErrorUri { get; }

    public IReadOnlyDictionary<string, object?> Details { get; }
}
