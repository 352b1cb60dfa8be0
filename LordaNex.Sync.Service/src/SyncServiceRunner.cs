namespace LordaNex.Sync.Service
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using LordaNex.Sync.Contracts;
    using LordaNex.Sync.Service.Diagnostics;
    using LordaNex.Sync.Service.Orders;
    using LordaNex.Sync.Service.Rpc;
    using LordaNex.Sync.Service.Sql;
    using WampSharp.V2.Rpc;

    /// <summary>
    /// Connects the service RPC operations to the WAMP client.
    /// </summary>
    public static class SyncServiceRunner
    {
        /// <summary>
        /// Runs the WAMP client, registers the service RPC operations, and keeps the session alive until cancellation or error.
        /// </summary>
        /// <param name="options">
        /// Binding connection options to use when initializing connection
        /// </param>
        /// <param name="adapter">
        /// The adapter instance connected to the ERP system or null when adapter loading failed.
        /// </param>
        /// <param name="adapterConfiguration">
        /// The adapter configuration or null when adapter configuration failed.
        /// </param>
        /// <param name="adapterInfo">
        /// The adapter information.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation token.
        /// </param>
        public static async Task RunAsync(
            SyncServiceOptions options,
            IErpOrderAdapter adapter,
            ErpAdapterConfiguration adapterConfiguration,
            ErpAdapterInfo adapterInfo,
            CancellationToken cancellationToken)
        {
            var sqlHandler = new SqlRawHandler(options.SqlConnectionString, options.SqlCommandTimeoutSeconds);
            var diagnosticsHandler = new DiagnosticsHandler(
                options.ServiceName,
                options.ServiceVersion,
                options.RuntimeLabel,
                options.RuntimePath,
                adapterInfo,
                options.LogDirectory,
                options.LogPrefix);

            var operations = new List<IWampRpcOperation>();
            // The place_order procedure is registered only when both the adapter and its
            // configuration are non-null, so a failed adapter load leaves that procedure
            // unregistered instead of failing the whole service.
            if (adapter is { } && adapterConfiguration is { })
            {
                var placeOrderHandler = new PlaceOrderHandler(adapter, adapterConfiguration);
                operations.Add(new DelegateRpcOperation("eu.lordanex.place_order", placeOrderHandler.HandleAsync));
            }

            // The SQL and diagnostics procedures are always registered, so the service stays
            // reachable for inspection even when the adapter is missing.
            operations.Add(new DelegateRpcOperation("eu.lordanex.sql_raw", sqlHandler.HandleAsync));
            operations.Add(new DelegateRpcOperation("eu.lordanex.sync.get_version", diagnosticsHandler.GetVersionAsync));
            operations.Add(new DelegateRpcOperation("eu.lordanex.sync.get_info", diagnosticsHandler.GetInfoAsync));
            operations.Add(new DelegateRpcOperation("eu.lordanex.sync.get_log", diagnosticsHandler.GetLogAsync));
            operations.Add(new DelegateRpcOperation("eu.lordanex.sync.get_error_log", diagnosticsHandler.GetErrorLogAsync));
            // The operation list is complete before the client is constructed, and nothing is
            // added to it afterwards.
            var client = new WampServiceClient(
                options.WampServerUrl,
                options.Portal,
                TimeSpan.FromSeconds(options.ReconnectDelaySeconds),
                operations);

            // ConfigureAwait(false) is fine here because no code after the await needs the
            // caller's synchronization context.
            await client.RunAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
