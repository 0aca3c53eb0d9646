using BribeRio.SharedModels.Kontierung;
using BribeRio.SharedModels.Lager.Reservierung;

namespace BribeRio.SharedModels.Lager.Belegkette;

/// <summary>
/// Lagerlage einer verketteten Rechnung: Bestand oder Bestellung (gebucht-Flag auf
/// Rechnungsebene) und tatsaechlich bewegte Artikelmengen (Lieferscheine minus
/// Stornale). Tritt die Lagerseite im Ausgang neu, liegt diese Sicht richtig — die
/// Rechnung heilt sich per update-Merge.
/// </summary>
public sealed class BelegketteLagerstand
{
    /// <summary>Zustandsart der Kette — siehe <see cref="BelegketteLagerart"/>.</summary>
    public BelegketteLagerart Art { get; init; }

    /// <summary>Aus welchem Beleg der Kette der Abgang stammt (Provenienz, nur informativ).</summary>
    public int? AbgangAusNr { get; init; }

    /// <summary>Nummer der Rechnung, für die die Lage ermittelt wurde.</summary>
    public int RechnungNr { get; init; }

    /// <summary>Grund(e) der Unklarheitsflaggung (Einser-Flaggung); leer bei eindeutigen Ketten.</summary>
    public IReadOnlyList<BelegketteLagerGrund> Gruende { get; init; } = [];

    /// <summary>Informative, nicht flaggende Befunde, die bei der Auflösung mitgelaufen sind (z.B. Gutschrift-Start).</summary>
    public IReadOnlyList<BelegketteLagerHinweis> Hinweise { get; init; } = [];

    /// <summary>Artikelweise Soll/Abgang/Zurueck; nur Artikel mit Abgang oder Soll.</summary>
    public IReadOnlyList<ArtikelLagerstand> Artikel { get; init; } = [];

    /// <summary>Alle Rechnungs-Nummern der aufgelösten Kette (auch bei Unklarheit auf Datenbasis gefüllt — die Grund-Ansicht braucht sie zum Erklären).</summary>
    public IReadOnlyList<int> KettenNummern { get; init; } = [];

    /// <summary>
    /// Referenzen der aufgelösten Kette (Rechnungsnummer von Beleg/Müttern UND die der
    /// eigenen Nachfolger — Gutschriften hängen an einer Gegenrechnung, nicht am
    /// Mutterbeleg): außer der eigenen Referenz, defensiv dedupliziert
    /// (<see cref="VerkaufsLagerbuchung.KettenReferenzen"/>). Merge-Lila der
    /// Lagerbewegungen — gemeinsam mit der VK; bei Unklarheit auf Datenbasis gefüllt.
    /// </summary>
    public IReadOnlyList<string> KettenReferenzen { get; init; } = [];

    /// <summary>Wahr, wenn die Buchung der Kette eindeutig gespiegelt ist (Kopf gebucht = Bestand). Ersetzt durch <see cref="Art"/> <c>IstGebucht</c>.</summary>
    public bool IstGebucht => Art == BelegketteLagerart.Gebucht;

    /// <summary>Wahr, wenn die Buchung der Kette eindeutig in den Auftragsordner gesetzt ist (Kopf nicht gebucht = Bestellung). Ersetzt durch <see cref="Art"/> <c>IstNichtGebucht</c>.</summary>
    public bool IstNichtGebucht => Art == BelegketteLagerart.NichtGebucht;

    /// <summary>Wahr, wenn die Kette unklar ist (Sentinel-Ergebnis, <see cref="Gruende"/> gesetzt). Ersetzt durch <see cref="Art"/> <c>IstUnklar</c>.</summary>
    public bool IstUnklar => Art == BelegketteLagerart.Unklar;

    /// <summary>Nur Artikel mit Mengenabweichung (nach Vorzeichen) zwischen Lagerwirkung und Soll.</summary>
    public IReadOnlyList<ArtikelLagerstand> MengenAbweichungen =>
        Artikel.Where(a => (a.Abgang != 0 || a.Zurueck != 0) && a.Netto != a.Erwartet).ToList();

    /// <summary>Neutrales Unklarheits-Ergebnis mit einem Grund (ohne letzte Referenz: aus lokalen (VK), nicht auflösbaren (EK/PP) Routen).</summary>
    public static BelegketteLagerstand UnklarWegen(BelegketteLagerGrund grund, int rechnungNr = 0) => new()
    {
        Art = BelegketteLagerart.Unklar,
        Gruende = [grund],
        RechnungNr = rechnungNr,
        KettenNummern = rechnungNr > 0 ? [rechnungNr] : [],
        KettenReferenzen = rechnungNr > 0 ? VerkaufsLagerbuchung.KettenReferenzen([rechnungNr]) : [],
    };
}
