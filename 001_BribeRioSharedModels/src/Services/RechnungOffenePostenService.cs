/*
 * Computes an invoice's open item from the original amount, summed corrections and summed
 * payments, and returns it with derived flags and a recommended status in an immutable
 * OffenePostenErgebnis. Berechne first clamps the effective claim at zero and subtracts payments.
 * It then may write off a small remainder within a skonto margin, and only at the end lets
 * cancellation or goodwill override the amounts and flags. ErmittleStatus picks the status from
 * the same inputs in a fixed priority. The shared Tolerance is also used by the status and payment
 * code for their thresholds.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Kernformel OP = (Ursprungsbetrag − Korrekturen) − Zahlungen.
/// </summary>
public static class RechnungOffenePostenService
{
    /// <summary>Toleranzschwelle für Rundungsdifferenzen (bis 0,005 EUR gilt als beglichen).</summary>
    public static readonly decimal Tolerance = 0.005m;

    /// <summary>
    /// Example: original 100, corrections 10, payments 88 and a skonto margin of 2 give a claim of
    /// 90 and 2 open. Since 2 lies within 2 + 0.005, the open amount becomes 0 and the status
    /// Abgeschlossen. If SkontoZeitregel rejects the payment date, the margin drops and the invoice
    /// stays TeilweiseBezahlt with 2 open.
    /// </summary>
    public static OffenePostenErgebnis Berechne(
        decimal ursprungsbetrag,
        decimal summeZahlungen,
        decimal summeKorrekturen,
        bool istStorniert = false,
        bool istEntwurf = false,
        decimal skontoSpielraum = 0m,
        bool istKulanz = false,
        DateTime? letzteZahlung = null,
        DateTime? skontoFaelligBis = null)
    {
        // Eine Rechnungskorrektur entlastet die Forderung nie unter Null.
        var effektiveForderung = ursprungsbetrag - summeKorrekturen;
        // Corrections of 120 against an original 100 leave a claim of 0, not −20; the excess only
        // shows up later as IstUeberkorrigiert.
        if (effektiveForderung < 0)
            effektiveForderung = 0;

        // May turn negative: an overpayment is kept as a negative open amount and read as credit
        // further down.
        var offenerBetrag = effektiveForderung - summeZahlungen;

        // Skonto honoriert nur eine fristgerechte Zahlung.
        if (!SkontoZeitregel.IstFristgerecht(letzteZahlung, skontoFaelligBis))
            skontoSpielraum = 0m;

        // Restbetrag innerhalb des Skonto-Spielraums gilt nach einer Zahlung als ausgeglichen.
        if (skontoSpielraum > 0
            && summeZahlungen > Tolerance
            && offenerBetrag > 0
            && offenerBetrag <= skontoSpielraum + Tolerance)
        {
            offenerBetrag = 0;
        }

        // Caps the settled amount at the claim: with claim 90 and payments 120 this is 90, and the
        // surplus of 30 goes to guthaben.
        var beglichenerBetrag = effektiveForderung - Math.Max(0m, offenerBetrag);
        // Any negative value counts here, so −0.003 yields 0.003, while istGuthaben below stays
        // false because it must exceed the tolerance.
        var guthaben = offenerBetrag < 0 ? -offenerBetrag : 0m;
        var status = ErmittleStatus(
            ursprungsbetrag,
            summeZahlungen,
            summeKorrekturen,
            offenerBetrag,
            istStorniert,
            istEntwurf,
            istKulanz);

        var istGuthaben = offenerBetrag < -Tolerance;
        var istAusgeglichen = Math.Abs(offenerBetrag) <= Tolerance;
        // Compares against the original amount, not the clamped claim, so the flag stays true
        // after the claim was cut to 0.
        var istUeberkorrigiert = summeKorrekturen > ursprungsbetrag + Tolerance;

        // Runs last, so status, settled amount and the overcorrection flag keep their computed
        // values while open amount and credit are zeroed.
        if (istStorniert || istKulanz)
        {
            // Storno oder Kulanz = Ausbuchung als erledigt: offener Betrag entfällt.
            offenerBetrag = 0;
            guthaben = 0;
            istGuthaben = false;
            istAusgeglichen = true;
        }

        return new OffenePostenErgebnis(
            ursprungsbetrag,
            summeZahlungen,
            summeKorrekturen,
            effektiveForderung,
            offenerBetrag,
            guthaben,
            status,
            istGuthaben,
            istAusgeglichen,
            istStorniert,
            istEntwurf,
            istUeberkorrigiert,
            beglichenerBetrag,
            istKulanz);
    }

    /// <summary>
    /// Priority is cancelled, then draft, then goodwill, then settled (open ≤ tolerance, which
    /// includes credit), then Offen if nothing was paid, otherwise partly paid.
    /// </summary>
    private static RechnungStatus ErmittleStatus(
        decimal ursprungsbetrag,
        decimal summeZahlungen,
        decimal summeKorrekturen,
        decimal offenerBetrag,
        bool istStorniert,
        bool istEntwurf,
        bool istKulanz)
    {
        if (istStorniert)
            return RechnungStatus.Storniert;
        if (istEntwurf)
            return RechnungStatus.Entwurf;
        if (istKulanz)
            return RechnungStatus.Abgeschlossen;
        if (offenerBetrag <= Tolerance)
            return RechnungStatus.Abgeschlossen;
        if (summeZahlungen <= Tolerance)
            return RechnungStatus.Offen;

        return RechnungStatus.TeilweiseBezahlt;
    }
}

/// <summary>
/// Immutable result of one open-item calculation; OffenerBetrag is signed, while GuthabenBetrag
/// holds the credit as a positive amount.
/// </summary>
public readonly struct OffenePostenErgebnis
{
    public decimal Ursprungsbetrag { get; }
    public decimal SummeZahlungen { get; }
    public decimal SummeKorrekturen { get; }
    public decimal EffektiveForderung { get; }
    public decimal OffenerBetrag { get; }
    public decimal GuthabenBetrag { get; }
    public RechnungStatus EmpfohlenerStatus { get; }
    public bool IstGuthaben { get; }
    public bool IstAusgeglichen { get; }
    public bool IstStorniert { get; }
    public bool IstEntwurf { get; }
    public bool IstUeberkorrigiert { get; }
    public decimal BeglichenerBetrag { get; }
    public bool IstKulanz { get; }

    public OffenePostenErgebnis(
        decimal ursprungsbetrag,
        decimal summeZahlungen,
        decimal summeKorrekturen,
        decimal effektiveForderung,
        decimal offenerBetrag,
        decimal guthabenBetrag,
        RechnungStatus empfohlenerStatus,
        bool istGuthaben,
        bool istAusgeglichen,
        bool istStorniert = false,
        bool istEntwurf = false,
        bool istUeberkorrigiert = false,
        decimal beglichenerBetrag = 0m,
        bool istKulanz = false)
    {
        Ursprungsbetrag = ursprungsbetrag;
        SummeZahlungen = summeZahlungen;
        SummeKorrekturen = summeKorrekturen;
        EffektiveForderung = effektiveForderung;
        OffenerBetrag = offenerBetrag;
        GuthabenBetrag = guthabenBetrag;
        EmpfohlenerStatus = empfohlenerStatus;
        IstGuthaben = istGuthaben;
        IstAusgeglichen = istAusgeglichen;
        IstStorniert = istStorniert;
        IstEntwurf = istEntwurf;
        IstUeberkorrigiert = istUeberkorrigiert;
        BeglichenerBetrag = beglichenerBetrag;
        IstKulanz = istKulanz;
    }
}
