/*
 * Unit tests for the payment ledger, the duplicate check on bank statement rows, the bank
 * autopilot defaults and the Datev batch planner. Small helpers build transactions and allocations
 * with a fixed booking date and defaults, so each test only states what differs; the expected sums
 * and dates are traced above the asserts.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Buchhaltung.Datev;
using BribeRio.SharedModels.Enums;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class BuchhaltungTests
{
    /// <summary>
    /// Builds a transaction with a fixed booking date and the given value date. Status defaults to
    /// Bestaetigt, and storniert names the transaction this one reverses.
    /// </summary>
    private static PaymentTransaction Transaktion(int id, DateTime? valuta,
        PaymentTransactionStatus status = PaymentTransactionStatus.Bestaetigt, int? storniert = null) =>
        new() { Id = id, Wertstellungsdatum = valuta, Buchungsdatum = new DateTime(2025, 1, 2), Status = status, StorniertTransaktionId = storniert };

    /// <summary>
    /// Builds an allocation of an amount to a transaction id, typed as a payment unless another
    /// type is given.
    /// </summary>
    private static PaymentAllocation Zuordnung(int id, int transaktion, decimal betrag,
        PaymentAllocationType typ = PaymentAllocationType.Zahlung) =>
        new() { Id = id, PaymentTransactionId = transaktion, Betrag = betrag, Typ = typ };

    [Fact]
    public void ZahlungsLedger_BerechneStand_DatumDesSchrittsDerDieSummeErreicht()
    {
        // Seven allocations meet five transactions: allocation 7 points at a transaction 99 that
        // does not exist, allocation 6 is a fee, transaction 4 is cancelled and transaction 5
        // reverses it.
        var paare = ZahlungsLedger.Verbinde(
            [Transaktion(1, new DateTime(2025, 3, 1)), Transaktion(2, new DateTime(2025, 3, 5)), Transaktion(3, new DateTime(2025, 3, 9)),
             Transaktion(4, new DateTime(2025, 3, 2), PaymentTransactionStatus.Storniert), Transaktion(5, new DateTime(2025, 3, 2), storniert: 4)],
            [Zuordnung(1, 1, 40m), Zuordnung(2, 2, 60m), Zuordnung(3, 3, 10m), Zuordnung(4, 4, 500m), Zuordnung(5, 5, 500m),
             Zuordnung(6, 1, 7m, PaymentAllocationType.Gebuehr), Zuordnung(7, 99, 1m)]);

        var stand = ZahlungsLedger.BerechneStand(100m, paare);

        // Only four pairs remain out of the seven allocations.
        Assert.Equal(4, paare.Count);
        // Against 100 due, the paid sum is 110 = 40 + 60 + 10. The fee, the two 500 allocations on
        // the cancelled and reversing transactions and the allocation to 99 add nothing to it. The
        // overpayment 110 − 100 leaves 10 as credit and nothing open.
        Assert.Equal((110m, 0m, 10m, true, false), (stand.BezahltBetrag, stand.OffenerBetrag, stand.GuthabenBetrag, stand.Bezahlt, stand.Teilbezahlt));
        // The payment date is the value date of transaction 2: its 60 lifts the running sum from
        // 40 to 100, which first reaches the amount due, and transaction 3 only comes later.
        Assert.Equal(new DateTime(2025, 3, 5), stand.Zahlungsdatum);
    }

    [Fact]
    public void ZahlungsLedger_Wirksamkeitsdatum_ValutaVorBuchungstag()
    {
        // A value date after the booking day is used as it is.
        Assert.Equal(new DateTime(2025, 1, 3), ZahlungsLedger.Wirksamkeitsdatum(Transaktion(1, new DateTime(2025, 1, 3))));
        // An implausibly early value date is ignored, and the booking date is used instead.
        Assert.Equal(new DateTime(2025, 1, 2), ZahlungsLedger.Wirksamkeitsdatum(Transaktion(1, new DateTime(1900, 1, 1))));
        var unbekannt = Transaktion(1, new DateTime(2025, 1, 3));
        unbekannt.DatumsGuete = DatumsGuete.Unbekannt;
        // With DatumsGuete Unbekannt no effective date is returned at all.
        Assert.Null(ZahlungsLedger.Wirksamkeitsdatum(unbekannt));
    }

    [Fact]
    public void ZahlungsLedger_Zahlbetrag_VorzeichenNachRichtung()
    {
        var abgang = Transaktion(1, null);
        abgang.Richtung = PaymentDirection.Ausgang;
        // The sign follows the direction, not the stored amount: an outgoing 50 becomes −50.
        Assert.Equal(-50m, ZahlungsLedger.Zahlbetrag(new ZahlungsZuordnung { Transaktion = abgang, Zuordnung = Zuordnung(1, 1, 50m) }));
        // An incoming allocation stored as −50 counts as +50.
        Assert.Equal(50m, ZahlungsLedger.Zahlbetrag(new ZahlungsZuordnung { Transaktion = Transaktion(1, null), Zuordnung = Zuordnung(1, 1, -50m) }));
    }

    [Fact]
    public void ZahlungsLedger_TeileBetrag_ImVerhaeltnisNettoZuBrutto()
    {
        // Splitting 59.50 in the ratio 100 : 119 gives 59.50 × 100 / 119 = 50.00, with the rest of
        // 9.50 as the second part.
        Assert.Equal((50.00m, 9.50m), ZahlungsLedger.TeileBetrag(59.50m, 100m, 119m));
        // With both totals zero, the whole amount goes to the first part.
        Assert.Equal((10m, 0m), ZahlungsLedger.TeileBetrag(10m, 0m, 0m));
    }

    [Fact]
    public void BankZeilenDublettenRegel_Trenne_BekannteZeilenNurEinmalVerbraucht()
    {
        // Local helper: every row shares date, amount, payer and IBAN, so only the purpose text
        // differs between rows.
        BankTransaktionModel Zeile(string zweck) => new()
        {
            Datum = new DateTime(2025, 5, 2), Betrag = -850m, Verwendungszweck = zweck, Auftraggeber = "Vermieter GmbH", Iban = "DE02 1203 0000 0000 2020 51"
        };
        // Two booked rows that differ from each other only in case and a doubled space.
        var gebucht = new[] { Zeile("Miete Mai"), Zeile("Miete  mai") };
        var exakt = Zeile("MIETE MAI");
        var storno = Zeile("STORNO Miete Mai");
        var dritte = Zeile("Miete Mai");
        var anders = Zeile("Miete Juni");

        // Each booked row absorbs at most one incoming row. exakt takes one of them despite
        // different case and spacing, storno gets the second, and anders finds no match. The
        // result lists keep the input order.
        var befund = BankZeilenDublettenRegel.Trenne([exakt, storno, anders], gebucht);
        Assert.Equal(new[] { exakt, storno }, befund.Bekannte);
        Assert.Equal(new[] { anders }, befund.Neue);

        // Schreibungsgleiche Zeilen verbrauchen die gebuchten zuerst; fuer STORNO bleibt keine frei.
        befund = BankZeilenDublettenRegel.Trenne([storno, exakt, dritte], gebucht);
        // Although storno is passed first, exakt and dritte end up known and storno ends up new.
        Assert.Equal(new[] { exakt, dritte }, befund.Bekannte);
        Assert.Equal(new[] { storno }, befund.Neue);
    }

    [Fact]
    public void BankZeilenDublettenRegel_Trenne_GleicherBetragMitAndererNachkommastelleIstBekannt()
    {
        // -850.00m and -850m are equal decimals with different scale, and the test expects them to
        // match.
        var gebucht = new BankTransaktionModel { Datum = new DateTime(2025, 5, 2), Betrag = -850.00m, Verwendungszweck = "Miete Mai", Auftraggeber = "Vermieter GmbH" };
        var eingelesen = new BankTransaktionModel { Datum = new DateTime(2025, 5, 2), Betrag = -850m, Verwendungszweck = "Miete Mai", Auftraggeber = "Vermieter GmbH" };

        var befund = BankZeilenDublettenRegel.Trenne([eingelesen], [gebucht]);
        Assert.Equal(new[] { eingelesen }, befund.Bekannte);
        Assert.Empty(befund.Neue);
    }

    [Fact]
    public void BankAutopilotEinstellungen_OhneModusLaeuftDerAssistent()
    {
        var standard = BankAutopilotEinstellungen.Standard();
        // The default settings mean no autopilot, automation nowhere, and assistant mode for an
        // account IBAN.
        Assert.Equal((false, false, BankAutopilotModus.Assistent), (standard.IstAutopilot(), standard.IstIrgendwoAutomatik(), standard.ModusFuer("DE02120300000000202051")));
    }

    [Fact]
    public void DatevStapel_AusGeprueftemProfil_BuchtDenFreigegebenenBelegUndHaeltDenStorniertenZurueck()
    {
        // A profile that the validator accepts without findings.
        var profil = new DatevProfil { BeraterNr = "1001", MandantNr = "1", WjBeginnMonat = 1, WjBeginnTag = 1, Sachkontonummernlaenge = 4,
            Waehrung = "EUR", HerkunftKennzeichen = "RE", DateiEncoding = "utf-8-bom" };
        Assert.Empty(DatevProfilValidator.Pruefe(profil));
        // Two released expense documents of 119 gross, 100 net and 19 tax with the same accounts,
        // differing only in whether they are cancelled.
        BelegModel Beleg(int id, bool storniert) => new() { Id = id, BelegNr = id, Belegtyp = Belegtyp.Ausgabe, Brutto = 119m, Netto = 100m, Ust = 19m,
            Sachkonto = "4930", Gegenkonto = "1200", Rechnungsdatum = new DateTime(2026, 3, 5), FreigabeStatus = FreigabeStatus.Freigegeben, IstStorniert = storniert };

        // The header is built from the profile for one month with the chart of accounts confirmed,
        // and both documents come with empty extra lists.
        var plan = DatevStapelPlaner.Plane(new DatevStapelEingabe
        {
            Kopf = DatevKopfdaten.AusProfil(profil, new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), null),
            KontenrahmenZustand = DatevKontenrahmenZustand.Bestaetigt,
            Belege = new[] { new DatevBelegQuelle(Beleg(1, false), [], []), new DatevBelegQuelle(Beleg(2, true), [], []) },
        });
        // The batch is exportable even though one document is held back.
        Assert.True(plan.IstExportierbar);
        var buchung = Assert.Single(plan.Buchungen);
        // Only the document that is not cancelled is booked: 119 gross on the debit side, expense
        // account 4930 against 1200.
        Assert.Equal((1, 119m, DatevSollHaben.Soll, "4930", "1200"), (buchung.BelegId, buchung.Umsatz, buchung.SollHaben, buchung.Konto, buchung.Gegenkonto));
        // The cancelled document appears in the plan as Zurueckgehalten instead of as a booking.
        Assert.Equal(DatevBelegStatus.Zurueckgehalten, plan.Belege.Single(b => b.BelegId == 2).Status);

        // Changing only the BeraterNr makes it the single failing field.
        profil.BeraterNr = "0999";
        Assert.Equal("BeraterNr", Assert.Single(DatevProfilValidator.Pruefe(profil)).Feld);
    }
}
