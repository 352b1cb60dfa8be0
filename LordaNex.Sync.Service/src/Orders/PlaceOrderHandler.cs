/*
 * Maps the place-order call's keyword arguments onto an OrderRequest, filling gaps from the
 * adapter configuration. It then runs the adapter's blocking CreateOrder on the thread pool and
 * maps the OrderResult back to a dictionary keyed by wire names. ErpOperationException becomes a
 * WAMP error with the same URI, message and details; other exceptions pass through unchanged.
 */
using LordaNex.Sync.Contracts;
using LordaNex.Sync.Service.Rpc;
using Newtonsoft.Json;

namespace LordaNex.Sync.Service.Orders;

/// <summary>
/// eu.lordanex.place_order: builds the order from the call's keyword arguments, with the wire names
/// the validator reports (currency_iso, companyErpId, lines[i].symbol), and hands it to the adapter.
/// </summary>
public sealed class PlaceOrderHandler
{
	private readonly IErpOrderAdapter _adapter;
	private readonly ErpAdapterConfiguration _configuration;

	public PlaceOrderHandler(IErpOrderAdapter adapter, ErpAdapterConfiguration configuration)
	{
		_adapter = adapter;
		_configuration = configuration;
	}

	public async Task<object?> HandleAsync(RpcInvocation invocation, CancellationToken cancellationToken)
	{
		// Read separately so that a blank or whitespace definition falls back to the configured
		// one, not only a missing one.
		string? documentDefinition = invocation.Get<string?>("documentDefinition");
		// A null entry in lines stays a null item in Items. The warehouse falls back to the
		// default only when its argument comes back null, so an empty string is passed on, unlike
		// the definition.
		var request = new OrderRequest
		{
			CurrencyIso = invocation.Get<string?>("currency_iso") ?? string.Empty,
			CustomerCode = invocation.Get<string?>("companyErpId") ?? string.Empty,
			CompanyIsInternational = invocation.Get<bool>("companyIsInternational"),
			CompanyIsInEuropeanUnion = invocation.Get<bool>("companyIsInEuropeanUnion"),
			Items = (invocation.Get<List<WireLine?>>("lines") ?? []).Select(line => line?.ToRequest()).ToList()!,
			ExtraFields = invocation.Get<Dictionary<string, string>>("extraFields") ?? new Dictionary<string, string>(),
			WarehouseCode = invocation.Get<string?>("warehouseErpId") ?? _configuration.DefaultWarehouseCode,
			DocumentDefinition = string.IsNullOrWhiteSpace(documentDefinition) ? _configuration.DocumentDefinition : documentDefinition,
			SaveMode = invocation.Get<OrderSaveMode?>("saveMode") ?? _configuration.SaveMode,
			CustomerReference = invocation.Get<string?>("externalOrderNumber"),
			Notes = invocation.Get<string?>("notes"),
		};

		OrderResult result;
		try
		{
			// The token only keeps the work from starting. Once CreateOrder is running, it is not
			// cancelled.
			result = await Task.Run(() => _adapter.CreateOrder(request), cancellationToken).ConfigureAwait(false);
		}
		catch (ErpOperationException exception)
		{
			// The details go to the factory as they are, and the factory adds the message under
			// "message".
			throw WampErrorFactory.Create(exception.ErrorUri, exception.Message, exception.Details!);
		}

		// Amounts stay decimals, and saveMode is the enum name, for example "Approved".
		return new Dictionary<string, object?>(StringComparer.Ordinal)
		{
			["erpOrderId"] = result.Id,
			["erpOrderNumber"] = result.Number,
			["saveMode"] = result.SaveMode.ToString(),
			["companyErpId"] = result.CustomerCode,
			["warehouseErpId"] = result.WarehouseCode,
			["externalOrderNumber"] = result.CustomerReference,
			["processedItemsCount"] = result.LineCount,
			["totalNet"] = result.Net,
			["totalVat"] = result.Vat,
			["totalGross"] = result.Gross,
			["hasDiscounts"] = result.HasDiscount,
		};
	}

	/// <summary>
	/// Target for one element of lines. The JsonProperty attributes give its wire names, and
	/// ToRequest turns a missing symbol into an empty product code.
	/// </summary>
	private sealed class WireLine
	{
		[JsonProperty("symbol")]
		public string? Symbol { get; init; }

		[JsonProperty("quantity")]
		public decimal Quantity { get; init; }

		[JsonProperty("price_netto")]
		public decimal? PriceNetto { get; init; }

		[JsonProperty("price_brutto")]
		public decimal? PriceBrutto { get; init; }

		[JsonProperty("discount")]
		public decimal Discount { get; init; }

		public OrderLineRequest ToRequest() => new()
		{
			ProductCode = Symbol ?? string.Empty,
			Quantity = Quantity,
			UnitPriceNet = PriceNetto,
			UnitPriceGross = PriceBrutto,
			Discount = Discount,
		};
	}
}
