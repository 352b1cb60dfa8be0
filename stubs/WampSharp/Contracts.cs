// Stand-in for the WampSharp client library, which NuGet does not serve here: only the types and
// members the LordaNex services call, written from those callers.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Serialization;
using WampSharp.V2.Core.Contracts;

namespace WampSharp.Core.Serialization
{
    public interface IWampFormatter<TMessage>
    {
        T Deserialize<T>(TMessage message);

        TMessage Serialize(object? value);
    }

    /// <summary>
    /// Newtonsoft JSON, so [JsonProperty] names reach the wire.
    /// </summary>
    public sealed class JsonFormatter : IWampFormatter<JToken>
    {
        private readonly JsonSerializer _serializer = JsonSerializer.CreateDefault();

        public T Deserialize<T>(JToken message) => message.ToObject<T>(_serializer)!;

        public JToken Serialize(object? value) =>
            value is null ? JValue.CreateNull() : JToken.FromObject(value, _serializer);
    }
}

namespace WampSharp.V2.Core.Contracts
{
    public class InvocationDetails
    {
    }

    public class ResultDetails
    {
    }

    public class InterruptDetails
    {
    }

    /// <summary>
    /// An error a callee answers with: the error URI and the keyword arguments sent with it.
    /// </summary>
    public class WampException : Exception
    {
        public WampException(string errorUri, IDictionary<string, object?> details, string? message = null)
            : base(message ?? errorUri)
        {
            ErrorUri = errorUri;
            Details = details;
        }

        public string ErrorUri { get; }

        public IDictionary<string, object?> Details { get; }
    }
}

namespace WampSharp.V2.Rpc
{
    public interface IWampRpcOperation
    {
        string Procedure { get; }

        IWampCancellableInvocation Invoke<TMessage>(
            IWampRawRpcOperationRouterCallback caller,
            IWampFormatter<TMessage> formatter,
            InvocationDetails details,
            TMessage[] arguments,
            IDictionary<string, TMessage> argumentsKeywords);
    }

    public interface IWampRawRpcOperationRouterCallback
    {
        void Result<TMessage>(
            IWampFormatter<TMessage> formatter,
            ResultDetails details,
            TMessage[] arguments,
            IDictionary<string, TMessage>? argumentsKeywords);

        void Error<TMessage>(
            IWampFormatter<TMessage> formatter,
            IDictionary<string, TMessage> details,
            string error,
            TMessage[] arguments,
            IDictionary<string, TMessage> argumentsKeywords);
    }

    public interface IWampCancellableInvocation
    {
        void Cancel(InterruptDetails details);
    }
}
