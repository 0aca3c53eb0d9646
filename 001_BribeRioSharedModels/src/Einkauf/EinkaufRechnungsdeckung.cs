/*
 * Compares an order's three-way lines and its invoices to rate coverage on two axes: which order
 * positions are invoiced, and whether the invoiced gross matches the order gross. Berechne counts
 * lines and invoices, then passes the counts to BestimmePositionen and BestimmeBetrag. The two
 * enum results drive IstOk, IstStreitfall and the two text keys.
 */
using BribeRio.SharedModels.Common;

namespace BribeRio.SharedModels.Einkauf;

public sealed class EinkaufRechnungsdeckung
{
    /// <summary>
    /// Amount differences up to five cents either way still count as a match, and the bound is
    /// inclusive.
    /// </summary>
    public static readonly decimal Toleranz = 0.05m;

    public PositionsDeckung Positionen { get; init; }
    public BetragsDeckung Betrag { get; init; }

    public int PositionenGesamt { get; init; }
    public int PositionenOhneRechnung { get; init; }
    public int NichtBestellt { get; init; }
    public int Rechnungen { get; init; }
    public int Erwartungen { get; init; }
    public int Rechnungszeilen { get; init; }

    public decimal Bestellsumme { get; init; }
    public decimal Rechnungssumme { get; init; }
    public decimal Differenz => Rechnungssumme - Bestellsumme;

    /// <summary>
    /// Both axes must pass: positions must be fully or partly invoiced, or invoiced without lines,
    /// and the invoice sum must match or fall short. Any other state, including a missing invoice,
    /// is not OK.
    /// </summary>
    public bool IstOk => Positionen is PositionsDeckung.Vollstaendig or PositionsDeckung.Luecken or PositionsDeckung.OhneRechnungszeilen
        && Betrag is BetragsDeckung.Passt or BetragsDeckung.Weniger;

    /// <summary>
    /// True when unordered lines were billed or more was billed than ordered. With no invoice at
    /// all, both this and IstOk are false.
    /// </summary>
    public bool IstStreitfall => Positionen == PositionsDeckung.Fremdes || Betrag == BetragsDeckung.Mehr;

    public static EinkaufRechnungsdeckung Berechne(
        IEnumerable<DreiWegeZeile> zeilen,
        decimal bestellBrutto,
        IReadOnlyCollection<DeckungsRechnung> rechnungen)
    {
        var alleZeilen = (zeilen ?? Enumerable.Empty<DreiWegeZeile>()).Where(z => z != null).ToList();
        var alle = (rechnungen ?? Array.Empty<DeckungsRechnung>()).Where(r => r != null).ToList();
        // Expectation-only entries are counted separately and never add to the invoice count or
        // the invoice sum.
        var rechtskraeftig = alle.Where(r => !r.IstNurErwartung).ToList();
        var rechnungenZahl = rechtskraeftig.Count;
        var erwartungen = alle.Count - rechtskraeftig.Count;
        var rechnungssumme = rechtskraeftig.Sum(r => r.Brutto);

        // Only lines that come from the order count as positions. NurBerechnet lines exist only on
        // invoices and are counted as foreign.
        var istBestellung = alleZeilen.Where(z => z.Herkunft == DreiWegeHerkunft.Bestellung).ToList();
        var gesamt = istBestellung.Count;
        var ohneRechnung = istBestellung.Count(z => !z.HatRechnungszeile);
        var fremde = alleZeilen.Count(z => z.Herkunft == DreiWegeHerkunft.NurBerechnet);
        var rechnungszeilen = alleZeilen.Count(z => z.HatRechnungszeile);

        return new EinkaufRechnungsdeckung
        {
            PositionenGesamt = gesamt,
            PositionenOhneRechnung = ohneRechnung,
            NichtBestellt = fremde,
            Rechnungen = rechnungenZahl,
            Erwartungen = erwartungen,
            Rechnungszeilen = rechnungszeilen,
            Bestellsumme = bestellBrutto,
            Rechnungssumme = rechnungssumme,
            Positionen = BestimmePositionen(rechnungenZahl, rechnungszeilen, gesamt, ohneRechnung, fremde),
            Betrag = BestimmeBetrag(rechnungenZahl, erwartungen, bestellBrutto, rechnungssumme)
        };
    }

    /// <summary>
    /// Checks run in priority order: no real invoice, then foreign lines, then an empty order, then
    /// invoices without lines, then gaps. Example: 2 invoices, 0 foreign lines, 5 positions, 3
    /// invoice lines and 1 uninvoiced position give Luecken.
    /// </summary>
    private static PositionsDeckung BestimmePositionen(int rechnungen, int rechnungszeilen, int gesamt, int ohneRechnung, int fremde)
    {
        if (rechnungen == 0) return PositionsDeckung.OhneRechnung;
        if (fremde > 0) return PositionsDeckung.Fremdes;
        if (gesamt == 0) return PositionsDeckung.OhnePositionen;
        if (rechnungszeilen == 0) return PositionsDeckung.OhneRechnungszeilen;
        return ohneRechnung <= 0 ? PositionsDeckung.Vollstaendig : PositionsDeckung.Luecken;
    }

    private static BetragsDeckung BestimmeBetrag(int rechnungen, int erwartungen, decimal bestellBrutto, decimal rechnungssumme)
    {
        // Without a real invoice no amounts are compared, and expectations only choose which empty
        // state is reported.
        if (rechnungen == 0)
            return erwartungen > 0 ? BetragsDeckung.NurErwartung : BetragsDeckung.OhneRechnung;
        return VergleicheBetrag(bestellBrutto, rechnungssumme);
    }

    public static BetragsDeckung VergleicheBetrag(decimal bestellBrutto, decimal rechnungssumme)
    {
        // An order gross of zero or less cannot be compared. Example: for an order of 100.00,
        // invoices of 100.04 give Passt, 100.06 give Mehr and 99.90 give Weniger.
        if (bestellBrutto <= 0m) return BetragsDeckung.Unvergleichbar;
        var differenz = rechnungssumme - bestellBrutto;
        if (Math.Abs(differenz) <= Toleranz) return BetragsDeckung.Passt;
        return differenz > 0m ? BetragsDeckung.Mehr : BetragsDeckung.Weniger;
    }

    /// <summary>
    /// Maps the position state to a localisation key, and any value not listed falls to the
    /// NoInvoice key.
    /// </summary>
    public string PositionenSchluessel => Positionen switch
    {
        PositionsDeckung.Vollstaendig => "Purchasing.Coverage.Positions.Complete",
        PositionsDeckung.Luecken => "Purchasing.Coverage.Positions.Gaps",
        PositionsDeckung.Fremdes => "Purchasing.Coverage.Positions.Foreign",
        PositionsDeckung.OhnePositionen => "Purchasing.Coverage.Positions.None",
        PositionsDeckung.OhneRechnungszeilen => "Purchasing.Coverage.Positions.NoInvoiceLines",
        _ => "Purchasing.Coverage.Positions.NoInvoice"
    };

    public string BetragSchluessel => Betrag switch
    {
        BetragsDeckung.Passt => "Purchasing.Coverage.Amount.Match",
        BetragsDeckung.Weniger => "Purchasing.Coverage.Amount.Less",
        BetragsDeckung.Mehr => "Purchasing.Coverage.Amount.More",
        BetragsDeckung.Unvergleichbar => "Purchasing.Coverage.Amount.NoOrderSum",
        BetragsDeckung.NurErwartung => "Purchasing.Coverage.Amount.OnlyExpected",
        _ => "Purchasing.Coverage.Amount.NoInvoice"
    };
}
