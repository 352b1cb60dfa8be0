namespace LordaNex.Sync.Service
{
    using System;

    /// <summary>
    /// Raised when the service configuration or command line is invalid.
    /// </summary>
    public class ServiceConfigurationException : Exception
    {
        /// <summary>
        /// The inner exception is optional and defaults to null for errors that are not caused by
        /// another exception.
        /// </summary>
        public ServiceConfigurationException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
