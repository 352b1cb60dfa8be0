/*
 * Immutable version details returned by Initialize; DatabaseName may be null.
 */
namespace LordaNex.Enova.Contracts;

public sealed record EnovaAdapterInfo(
    string AdapterVersion,
    string SonetaBusinessVersion,
    string SonetaHandelVersion,
    string? DatabaseName);
