// Stand-in for the ERP's Soneta.CRM assembly (see Soneta.Business): customers from enova-data.json.
using Soneta.Business;
using Soneta.Business.App;

namespace Soneta.CRM;

public sealed class Kontrahent
{
    public string Kod { get; init; } = string.Empty;
}

public sealed class KontrahentTable
{
    public Index<Kontrahent> WgKodu { get; } = new(InstallationData.Rows<Kontrahent>("kontrahenci"), row => row.Kod);
}

public sealed class CRMModule
{
    public KontrahentTable Kontrahenci { get; } = new();

    public static CRMModule GetInstance(Session session) => new();
}
