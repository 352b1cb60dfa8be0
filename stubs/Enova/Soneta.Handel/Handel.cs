// Stand-in for the ERP's Soneta.Handel assembly (see Soneta.Business): currencies, products,
// warehouses and document definitions from enova-data.json, and the trade document whose totals
// follow from its lines when the session saves it.
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Core;
using Soneta.CRM;
using Soneta.Kasa;
using Soneta.Magazyny;
using Soneta.Towary;
using Soneta.Types;

namespace Soneta.Waluty
{
    public sealed class Waluta
    {
        public string Symbol { get; init; } = string.Empty;
    }

    public sealed class WalutaTable
    {
        public Index<Waluta> WgSymbolu { get; } = new(InstallationData.Rows<Waluta>("waluty"), row => row.Symbol);
    }

    public sealed class WalutyModule
    {
        public WalutaTable Waluty { get; } = new();

        public static WalutyModule GetInstance(Session session) => new();
    }
}

namespace Soneta.Towary
{
    public sealed class Towar
    {
        public string Kod { get; init; } = string.Empty;

        /// <summary>
        /// A fraction: 0.23 is 23% VAT.
        /// </summary>
        public decimal StawkaVat { get; init; }
    }

    public sealed class TowarTable
    {
        public Index<Towar> WgKodu { get; } = new(InstallationData.Rows<Towar>("towary"), row => row.Kod);
    }

    public sealed class TowaryModule
    {
        public TowarTable Towary { get; } = new();

        public static TowaryModule GetInstance(Session session) => new();
    }
}

namespace Soneta.Magazyny
{
    public sealed class Magazyn
    {
        public string Symbol { get; init; } = string.Empty;

        public bool Standardowy { get; init; }
    }

    public sealed class MagazynTable
    {
        private readonly List<Magazyn> _rows = InstallationData.Rows<Magazyn>("magazyny");

        public Magazyn? StandardowyMagazyn => _rows.FirstOrDefault(row => row.Standardowy);

        public IEnumerable<Magazyn> GetGrantedView() => _rows;
    }

    public sealed class MagazynyModule
    {
        public MagazynTable Magazyny { get; } = new();

        public static MagazynyModule GetInstance(Session session) => new();
    }
}

namespace Soneta.Handel
{
    public enum StanDokumentuHandlowego
    {
        Bufor,
        Zatwierdzony,
    }

    public sealed class DefDokHandlowego
    {
        public string Symbol { get; init; } = string.Empty;
    }

    public sealed class DefDokHandlowychTable
    {
        public Index<DefDokHandlowego> WgSymbolu { get; } =
            new(InstallationData.Rows<DefDokHandlowego>("definicje"), row => row.Symbol);
    }

    public sealed class HandelModule
    {
        public DefDokHandlowychTable DefDokHandlowych { get; } = new();

        public static HandelModule GetInstance(Session session) => new();
    }

    public sealed class DaneKontrahenta
    {
        public RodzajPodmiotu RodzajPodmiotu { get; set; }
    }

    public sealed class DokumentObcy
    {
        public string? Numer { get; set; }
    }

    public sealed class NumerDokumentu
    {
        public string Pelny { get; internal set; } = string.Empty;
    }

    public sealed class DokumentHandlowy : Row
    {
        public DefDokHandlowego? Definicja { get; set; }

        public Kontrahent? Kontrahent { get; set; }

        public Magazyn? Magazyn { get; set; }

        public DaneKontrahenta DaneKontrahenta { get; } = new();

        public Currency BruttoCy { get; set; }

        public DokumentObcy Obcy { get; } = new();

        public List<string> Opis { get; } = [];

        public StanDokumentuHandlowego Stan { get; set; }

        public NumerDokumentu Numer { get; } = new();

        public SumaDokumentu Suma { get; } = new();

        public List<PozycjaDokHandlowego> Pozycje { get; } = [];

        /// <summary>
        /// Numbers the document within its definition and sums its lines: net per line is quantity x
        /// price x (1 - discount), gross adds the product's VAT, both rounded to grosze.
        /// </summary>
        protected override void OnSave(Session session)
        {
            ID = session.Database.Next(nameof(DokumentHandlowy));
            var symbol = Definicja?.Symbol ?? string.Empty;
            Numer.Pelny = $"{symbol}/{session.Database.Next(symbol)}/{DateTime.Now.Year}";
            var lines = Pozycje.Select(line => Math.Round(
                (decimal)line.Ilosc.Value * line.Cena.Value * (1 - line.Rabat.Value), 2)).ToList();
            var net = lines.Sum();
            var gross = lines.Select((value, index) => Math.Round(value * (1 + Pozycje[index].Towar!.StawkaVat), 2)).Sum();
            Suma.NettoCy = new Currency(net, BruttoCy.Symbol);
            BruttoCy = new Currency(gross, BruttoCy.Symbol);
        }
    }

    public sealed class PozycjaDokHandlowego : Row
    {
        public PozycjaDokHandlowego(DokumentHandlowy dokument) => dokument.Pozycje.Add(this);

        public Towar? Towar { get; set; }

        public Quantity Ilosc { get; set; }

        public DoubleCy Cena { get; set; }

        public Percent Rabat { get; private set; }

        public void UstawRabat(Percent rabat, bool przelicz) => Rabat = rabat;
    }
}
