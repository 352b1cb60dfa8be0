/*
 * Describes an initialized adapter and its ERP instance, as Initialize returns it; Details may be
 * null.
 */
namespace LordaNex.Sync.Contracts;

public sealed record ErpAdapterInfo(
    string AdapterVersion,
    string ErpName,
    string ErpVersion,
    string DatabaseName,
    IReadOnlyList<string> Capabilities,
    IReadOnlyDictionary<string, string>? Details = null);
