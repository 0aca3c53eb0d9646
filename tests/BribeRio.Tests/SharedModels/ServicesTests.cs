/*
 * Exercises three static rules. RechnungOffenePostenService.Berechne turns an amount, payments,
 * corrections and flags into the effective claim, the open and settled amounts and a suggested
 * status. RechnungskorrekturNummerRegel bounds correction numbers for one registered firm, and
 * BelegentwurfRegel decides whether a document counts as an unnumbered draft.
 */
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Services;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class ServicesTests
{
    [Fact]
    public void RechnungOffenePosten_SkontoRestGiltNachFristgerechterZahlungAlsBeglichen()
    {
        // 1000 - 100 Korrektur - 880 Zahlung = 20 offen, genau der Skonto-Spielraum.
        var op = RechnungOffenePostenService.Berechne(1000m, 880m, 100m, skontoSpielraum: 20m,
            letzteZahlung: new DateTime(2025, 6, 10, 18, 0, 0), skontoFaelligBis: new DateTime(2025, 6, 10));

        // The remainder of 20 equals the discount margin and the last payment falls on the due day
        // (its evening time does not push it past the deadline), so nothing stays open, 900 counts
        // as settled and the invoice is suggested as closed.
        Assert.Equal((900m, 0m, 900m, RechnungStatus.Abgeschlossen, true), (op.EffektiveForderung, op.OffenerBetrag, op.BeglichenerBetrag, op.EmpfohlenerStatus, op.IstAusgeglichen));
    }

    [Fact]
    public void RechnungOffenePosten_SkontoNurFristgerechtUndNurNachZahlung()
    {
        // The same amounts with the last payment one day after the discount deadline.
        var spaet = RechnungOffenePostenService.Berechne(1000m, 880m, 100m, skontoSpielraum: 20m,
            letzteZahlung: new DateTime(2025, 6, 11), skontoFaelligBis: new DateTime(2025, 6, 10));
        // With no payment at all the margin is not applied, even though it covers the whole
        // amount.
        var unbezahlt = RechnungOffenePostenService.Berechne(20m, 0m, 0m, skontoSpielraum: 20m);

        Assert.Equal((20m, RechnungStatus.TeilweiseBezahlt), (spaet.OffenerBetrag, spaet.EmpfohlenerStatus));
        Assert.Equal((20m, RechnungStatus.Offen), (unbezahlt.OffenerBetrag, unbezahlt.EmpfohlenerStatus));
    }

    [Fact]
    public void RechnungOffenePosten_UeberzahlungWirdGuthaben_KorrekturNieUnterNull()
    {
        var ueberzahlt = RechnungOffenePostenService.Berechne(900m, 950m, 0m);
        var ueberkorrigiert = RechnungOffenePostenService.Berechne(500m, 0m, 600m);

        // Paying 950 on 900 gives open −50, reported as a credit of 50, while the settled amount
        // stays capped at the 900 claim.
        Assert.Equal((-50m, 50m, true, 900m, RechnungStatus.Abgeschlossen), (ueberzahlt.OffenerBetrag, ueberzahlt.GuthabenBetrag, ueberzahlt.IstGuthaben, ueberzahlt.BeglichenerBetrag, ueberzahlt.EmpfohlenerStatus));
        // A correction of 600 on 500 clamps the claim at 0 instead of going negative, and flags
        // the overcorrection.
        Assert.Equal((0m, 0m, true), (ueberkorrigiert.EffektiveForderung, ueberkorrigiert.OffenerBetrag, ueberkorrigiert.IstUeberkorrigiert));
    }

    [Fact]
    public void RechnungOffenePosten_StornoUndKulanzBuchenAus_StornoVorEntwurf()
    {
        var storno = RechnungOffenePostenService.Berechne(1000m, 200m, 0m, istStorniert: true, istEntwurf: true);
        var kulanz = RechnungOffenePostenService.Berechne(1000m, 200m, 0m, istKulanz: true);

        // With both flags set the cancellation wins over the draft: nothing is open and the
        // invoice counts as settled.
        Assert.Equal((0m, true, RechnungStatus.Storniert), (storno.OffenerBetrag, storno.IstAusgeglichen, storno.EmpfohlenerStatus));
        // A goodwill write-off closes the invoice although only 200 of 1000 were paid.
        Assert.Equal((0m, RechnungStatus.Abgeschlossen), (kulanz.OffenerBetrag, kulanz.EmpfohlenerStatus));
        Assert.Equal(RechnungStatus.Entwurf, RechnungOffenePostenService.Berechne(1000m, 0m, 0m, istEntwurf: true).EmpfohlenerStatus);
    }

    [Fact]
    public void RechnungskorrekturNummerRegel_EigenerKreisNurFuerRegistrierteFirma()
    {
        // The firm name is trimmed and inner spaces and tabs are collapsed before matching, and
        // only the correction kind gets the bound.
        Assert.Equal(RechnungskorrekturNummerRegel.AusreisserAbNr, RechnungskorrekturNummerRegel.NrObergrenze("  Muster \t AG ", DokumentArt.Rechnungskorrektur));
        Assert.Null(RechnungskorrekturNummerRegel.NrObergrenze("Muster AG", DokumentArt.Rechnung));
        Assert.Null(RechnungskorrekturNummerRegel.NrObergrenze("Andere GmbH", DokumentArt.Rechnungskorrektur));
    }

    [Fact]
    public void BelegentwurfRegel_Ist_NurEntwurfOhneNummerEinerEntwurfsart()
    {
        // Kind and status are trimmed and compared without regard to case, and number 0 means that
        // no number has been given yet.
        Assert.True(BelegentwurfRegel.Ist(" Auftrags-Bestätigung ", " entwurf ", 0));
        // A number, a credit-note kind or a non-draft status each rule out a draft.
        Assert.False(BelegentwurfRegel.Ist("Rechnung", "Entwurf", 17));
        Assert.False(BelegentwurfRegel.Ist("Gutschrift", "Entwurf", 0));
        Assert.False(BelegentwurfRegel.Ist("Rechnung", "Offen", 0));
    }
}
