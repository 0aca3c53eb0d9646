using BribeRio.SharedModels.Versand;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>Was der Fortschrittsbalken über eine Bestellung braucht.</summary>
public readonly struct FortschrittLage
{
    /// <summary>
    /// default(FortschrittLage) bypasses this constructor, so Wareneingang is null in a default
    /// value.
    /// </summary>
    public FortschrittLage(
        EinkaufBestellStatus status,
        ZustellLage zustellung,
        bool hatSendungsnummer,
        WareneingangStand wareneingang,
        bool istBuchhaltungFreigegeben,
        bool hatAbweichung,
        EinkaufRetoureStatus retoure,
        DateTime? gutschriftAm = null,
        decimal? gutschriftBetrag = null,
        bool rechnungLiegtVor = false,
        bool istBezahlt = false,
        bool qsGeprueft = false,
        bool istInBuchhaltungGebucht = false)
    {
        Status = status;
        Zustellung = zustellung;
        HatSendungsnummer = hatSendungsnummer;
        // A null goods receipt becomes Leer, so readers of a constructed value need no null check.
        Wareneingang = wareneingang ?? WareneingangStand.Leer;
        IstBuchhaltungFreigegeben = istBuchhaltungFreigegeben;
        HatAbweichung = hatAbweichung;
        Retoure = retoure;
        GutschriftAm = gutschriftAm;
        GutschriftBetrag = gutschriftBetrag;
        RechnungLiegtVor = rechnungLiegtVor;
        IstBezahlt = istBezahlt;
        QsGeprueft = qsGeprueft;
        IstInBuchhaltungGebucht = istInBuchhaltungGebucht;
    }

    /// <summary>Der QS-Schritt „geprüft" ist gesetzt.</summary>
    public bool QsGeprueft { get; }

    /// <summary>Die Buchhaltung hat den Beleg gebucht.</summary>
    public bool IstInBuchhaltungGebucht { get; }

    /// <summary>Der Beleg liegt der Buchhaltung vor.</summary>
    public bool RechnungLiegtVor { get; }

    /// <summary>Der Beleg ist bezahlt.</summary>
    public bool IstBezahlt { get; }

    /// <summary>Wann über eine Gutschrift entschieden ist (null = noch nicht entschieden).</summary>
    public DateTime? GutschriftAm { get; }

    /// <summary>Der entschiedene Betrag (null = noch nicht entschieden).</summary>
    public decimal? GutschriftBetrag { get; }

    /// <summary>Der Zustand der Bestellung.</summary>
    public EinkaufBestellStatus Status { get; }

    /// <summary>Der berechnete Liefer-Zustand.</summary>
    public ZustellLage Zustellung { get; }

    /// <summary>Ob zu dieser Bestellung eine Sendungsnummer vorliegt.</summary>
    public bool HatSendungsnummer { get; }

    /// <summary>Der Wareneingang.</summary>
    public WareneingangStand Wareneingang { get; }

    /// <summary>Der Einkauf hat die Bestellung zur Buchhaltung gegeben.</summary>
    public bool IstBuchhaltungFreigegeben { get; }

    /// <summary>Der Wareneingang hat eine Abweichung gefunden.</summary>
    public bool HatAbweichung { get; }

    /// <summary>Was mit der Rücksendung ist — eigene Achse, nicht Teil der 7 Stufen.</summary>
    public EinkaufRetoureStatus Retoure { get; }
}

/// <summary>
/// Der Fortschritt einer Bestellung, so wie der Balken sie zeigt — ermittelt von
/// <see cref="EinkaufFortschrittRechner"/>.
/// </summary>
public sealed class EinkaufFortschritt
{
    /// <summary>Wie viele Stufen die Linie hat.</summary>
    public const int Stufenzahl = 7;

    /// <summary>
    /// The constructor is internal, so only code in this assembly builds a progress.
    /// </summary>
    internal EinkaufFortschritt(
        IReadOnlyList<EinkaufStation> hauptlinie,
        IReadOnlyList<EinkaufStation> abzweig,
        int abzweigAb,
        bool istStorniert)
    {
        // The lists are kept by reference. Changing them afterwards changes what Aktuell,
        // ErreichteStufen and IstFertig report.
        Hauptlinie = hauptlinie;
        Abzweig = abzweig;
        AbzweigAb = abzweigAb;
        IstStorniert = istStorniert;
    }

    /// <summary>Die Stufen der Hauptlinie, in fester Reihenfolge.</summary>
    public IReadOnlyList<EinkaufStation> Hauptlinie { get; }

    /// <summary>Was nach Stufe <see cref="AbzweigAb"/> angehängt ist, oder nichts.</summary>
    public IReadOnlyList<EinkaufStation> Abzweig { get; }

    /// <summary>Nach welcher Stufe der Abzweig ansetzt.</summary>
    public int AbzweigAb { get; }

    /// <summary>Ob die Bestellung storniert ist.</summary>
    public bool IstStorniert { get; }

    /// <summary>Gibt es etwas Angehängtes?</summary>
    public bool HatAbzweig => Abzweig.Count > 0;

    /// <summary>
    /// Die Stufe am Cursor: zuerst die aktuelle Stufe des Abzweigs, sonst die der
    /// Hauptlinie.
    /// </summary>
    public EinkaufStation Aktuell
        => Abzweig.FirstOrDefault(s => s.Zustand == StationZustand.Aktuell)
           ?? Hauptlinie.FirstOrDefault(s => s.Zustand == StationZustand.Aktuell)!;

    /// <summary>
    /// Die Hauptlinie mit Nummern und der Angabe, welche Stufe die erste und die letzte ist.
    /// </summary>
    public IReadOnlyList<EinkaufStationMarke> Beschriftet => Hauptlinie
        .Select((s, i) => new EinkaufStationMarke(s, i + 1, i == 0, i == Hauptlinie.Count - 1))
        .ToList();

    /// <summary>
    /// Wie viele Stufen erreicht sind — was das Balkenmaß anteilig zeichnet.
    /// </summary>
    public int ErreichteStufen => Hauptlinie.Count(s => s.IstErreicht);

    /// <summary>Ob die letzte Stufe „Abgeschlossen" erreicht ist — der Balken ist voll.</summary>
    public bool IstFertig
        => Hauptlinie.Count > 0
            && Hauptlinie[Hauptlinie.Count - 1].Art == EinkaufStationArt.Abgeschlossen
            && Hauptlinie[Hauptlinie.Count - 1].IstErreicht;
}
