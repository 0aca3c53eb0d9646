using System;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Die Fachregel des Ausgleichs einer Bestellung: das Programm rechnet die Lage aus,
/// der Mensch schliesst sie ab.
/// </summary>
public static class EinkaufAusgleich
{
    /// <summary>Ist die Ware (ganz oder teilweise) angekommen?</summary>
    public static bool WareIstDa(EinkaufBestellStatus status) => status switch
    {
        EinkaufBestellStatus.TeilweiseGeliefert or EinkaufBestellStatus.Geliefert
        or EinkaufBestellStatus.Zugestellt or EinkaufBestellStatus.Reklamation => true,
        _ => false
    };

    /// <summary>
    /// Ist die Zustellung noch korrigierbar? Nur solange die Ware nicht gebucht ist.
    /// </summary>
    public static bool ZustellungIstKorrigierbar(EinkaufBestellStatus status, bool wareGebucht)
        => !wareGebucht
           && status is EinkaufBestellStatus.TeilweiseGeliefert or EinkaufBestellStatus.Geliefert
                     or EinkaufBestellStatus.Zugestellt;

    /// <summary>
    /// Welcher Ausgleich gilt — aus der Lage, nie aus einer gemerkten Wahl:
    /// Storno vor Ruecksendung vor Behalten.
    /// </summary>
    public static EinkaufAusgleichArt Bestimme(
        EinkaufBestellStatus status,
        EinkaufRetoureStatus retoure,
        DateTime? gutschriftAm,
        decimal? gutschriftBetrag)
    {
        // The order of checks fixes the priority: a cancellation wins even over an active return
        // or a credit.
        if (status == EinkaufBestellStatus.Storniert)
            return EinkaufAusgleichArt.Storno;
        if (retoure != EinkaufRetoureStatus.Keine)
            return EinkaufAusgleichArt.Ruecksendung;
        // Keeping is only recognised from a recorded credit; received goods alone give Keiner.
        if (HatGutschrift(gutschriftAm, gutschriftBetrag))
            return EinkaufAusgleichArt.Behalten;
        return EinkaufAusgleichArt.Keiner;
    }

    /// <summary>
    /// Eine Gutschrift liegt vor, wenn es ein Datum oder einen Betrag ungleich 0 gibt.
    /// </summary>
    public static bool HatGutschrift(DateTime? gutschriftAm, decimal? gutschriftBetrag)
        => gutschriftAm.HasValue || (gutschriftBetrag ?? 0m) != 0m;

    /// <summary>
    /// Ist das Geld da? Erst wenn ein Gutschriftdatum gesetzt ist.
    /// </summary>
    public static bool GeldIstDa(DateTime? gutschriftAm)
        => gutschriftAm.HasValue;

    /// <summary>
    /// Darf dieser Ausgleich gewaehlt werden? Steht schon einer fest, nur genau dieser;
    /// sonst Storno nur ohne Ware, Ruecksendung und Behalten nur mit Ware.
    /// </summary>
    public static bool IstMoeglich(
        EinkaufAusgleichArt weg,
        EinkaufBestellStatus status,
        EinkaufRetoureStatus retoure,
        DateTime? gutschriftAm,
        decimal? gutschriftBetrag)
    {
        var akt = Bestimme(status, retoure, gutschriftAm, gutschriftBetrag);
        // Once a settlement follows from the data, no other can be chosen, even if the goods
        // status would allow it.
        if (akt != EinkaufAusgleichArt.Keiner)
            return akt == weg;

        return weg switch
        {
            EinkaufAusgleichArt.Storno => !WareIstDa(status),
            EinkaufAusgleichArt.Ruecksendung => WareIstDa(status),
            EinkaufAusgleichArt.Behalten => WareIstDa(status),
            _ => false
        };
    }

    /// <summary>
    /// Der vorgeschlagene Ausgleich: ist die Ware nicht da, Storno, sonst Behalten.
    /// </summary>
    public static EinkaufAusgleichArt Vorschlag(EinkaufBestellStatus status)
        => WareIstDa(status) ? EinkaufAusgleichArt.Behalten : EinkaufAusgleichArt.Storno;

    /// <summary>Der Uebersetzungsschluessel des Ausgleichs.</summary>
    public static string TextSchluessel(EinkaufAusgleichArt art) => art switch
    {
        EinkaufAusgleichArt.Storno => "Purchasing.Settlement.Storno",
        EinkaufAusgleichArt.Ruecksendung => "Purchasing.Settlement.Ruecksendung",
        EinkaufAusgleichArt.Behalten => "Purchasing.Settlement.Behalten",
        _ => string.Empty
    };

    /// <summary>
    /// Die zu speichernden Gutschriftwerte beim Behalten: das Datum nur, wenn das Geld da ist;
    /// der Betrag nie negativ.
    /// </summary>
    /// <returns>Gutschriftdatum (ohne Uhrzeit) oder null, und den Betrag.</returns>
    public static (DateTime? am, decimal betrag) BehaltenUebernimm(bool geldIstDa, DateTime am, decimal betrag)
    {
        // Without the money the date stays empty, so GeldIstDa stays false while the amount is
        // still stored.
        if (!geldIstDa)
            return ((DateTime?)null, Math.Max(0m, betrag));
        // The time is dropped and negative amounts become 0: -5 is stored as 0.
        return (am.Date, Math.Max(0m, betrag));
    }
}
