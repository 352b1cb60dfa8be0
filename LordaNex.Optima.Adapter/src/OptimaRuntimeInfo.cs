/*
 * Immutable record of three strings (ERP version, COM ProgId, process architecture), compared by
 * value.
 */
namespace LordaNex.Optima.Adapter;

public sealed record OptimaRuntimeInfo(
    string ErpVersion,
    string ComProgId,
    string ProcessArchitecture);
