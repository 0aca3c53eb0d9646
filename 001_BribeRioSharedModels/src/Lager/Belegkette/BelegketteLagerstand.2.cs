using System.Linq;

namespace BribeRio.SharedModels.Lager.Belegkette;

/// <summary>
/// Ergebnis der Lager-Prüfung einer Belegkette.
/// </summary>
public sealed class BelegketteLagerstand
{
    /// <summary>Gebucht, wenn die Belegkette im Lager gebucht ist.</summary>
    public bool IstGebucht => Art == BelegketteLagerart.Gebucht;

    /// <summary>Nicht gebucht, wenn die Belegkette nicht im Lager gebucht ist.</summary>
    public bool IstNichtGebucht => Art == BelegketteLagerart.NichtGebucht;

    /// <summary>Unklar, wenn der Zusammenhang mit dem Lager nicht eindeutig geprüft werden konnte — dabei <see cref="Gruende"/> ausgewertet.</summary>
    public bool IstUnklar => Art == BelegketteLagerart.Unklar;

    /// <summary>Artikelzeilen mit Abgang/Zurück-Abweichung gegenüber (SOLL ± Netto).</summary>
    public System.Collections.Generic.IReadOnlyList<ArtikelLagerstand> MengenAbweichungen =>
        Artikel.Where(a => a.Abgang != 0 || a.Zurueck != 0).Where(a => a.Netto != a.Soll).ToList();

    /// <summary>Art des gemeinsamen Lagerzustands.</summary>
    public BelegketteLagerart Art { get; init; }

    /// <summary>Belegnummer, aus der der Abgang stammt (null, wenn keine).</summary>
    public int? AbgangAusNr { get; init; }

    /// <summary>Gründe im Kontext der Prüfung (meist bei <see cref="BelegketteLagerart.Unklar"/>).</summary>
    public System.Collections.Generic.IReadOnlyList<BelegketteLagerGrund> Gruende { get; init; } = System.Array.Empty<BelegketteLagerGrund>();

    /// <summary>Zusätzliche Hinweise zur Prüfung.</summary>
    public System.Collections.Generic.IReadOnlyList<BelegketteLagerHinweis> Hinweise { get; init; } = System.Array.Empty<BelegketteLagerHinweis>();

    /// <summary>Lagerstand je Artikelzeile.</summary>
    public System.Collections.Generic.IReadOnlyList<ArtikelLagerstand> Artikel { get; init; } = System.Array.Empty<ArtikelLagerstand>();

    /// <summary>Referenzierte Rechnung-Nr. der Prüfung (0, wenn unbekannt).</summary>
    public int RechnungNr { get; init; }

    /// <summary>Belegnummern der Kette. Leer, wenn noch nicht aufgelöst.</summary>
    public System.Collections.Generic.IReadOnlyList<int> KettenNummern { get; init; } = System.Array.Empty<int>();

    /// <summary>Referenzen der Kette im Format von <see cref="BribeRio.SharedModels.Lager.Reservierung.VerkaufsLagerbuchung.KettenReferenzen"/>.</summary>
    public System.Collections.Generic.IReadOnlyList<string> KettenReferenzen { get; init; } = System.Array.Empty<string>();

    /// <summary>Unklar-Ergebnis mit genau einem bekannten Grund und optionaler Rechnung, in der Prüfung referenziert.</summary>
    public static BelegketteLagerstand UnklarWegen(BelegketteLagerGrund grund, int rechnungNr = 0) => new()
    {
        Art = BelegketteLagerart.Unklar,
        Gruende = new[] { grund },
        RechnungNr = rechnungNr,
        KettenNummern = rechnungNr > 0 ? new[] { rechnungNr } : System.Array.Empty<int>(),
        KettenReferenzen = rechnungNr > 0
            ? BribeRio.SharedModels.Lager.Reservierung.VerkaufsLagerbuchung.KettenReferenzen(new[] { rechnungNr })
            : System.Array.Empty<string>()
    };
}
