/*
 * Tests for the tax calculators: VAT return pre-fill from receipts, the permanent extension form
 * with its special prepayment, the cash-basis profit report, the fixed-asset schedule built from
 * the asset register, and the interest and withdrawal schedule. Each test builds its input in
 * memory and checks named amounts or hints on the returned state.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Tax.Dfv;
using BribeRio.SharedModels.Tax.Euer.Formular;
using BribeRio.SharedModels.Tax.UStVa;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class TaxJobTests
{
    /// <summary>
    /// Builds a domestic (DE) receipt at 19 % with Brutto = netto + ust. It is dated 10 March 2026,
    /// has its document present, and is marked as checked.
    /// </summary>
    private static BelegModel Beleg(int id, Belegtyp typ, decimal netto, decimal ust) => new()
    {
        Id = id, BelegNr = id, Belegtyp = typ, Netto = netto, Ust = ust, Brutto = netto + ust, SteuersatzProzent = 19m,
        Rechnungsdatum = new DateTime(2026, 3, 10), Lieferdatum = new DateTime(2026, 3, 10), BelegVorhanden = true,
        PruefungAbgeschlossenAm = new DateTime(2026, 3, 20), LieferlandKey = "DE", ZahlungsempfaengerLandKey = "DE"
    };

    [Fact]
    public void UStVaFormularVorbelegung_Erstellen_EinnahmeUndVorsteuerInIhrenZeilen()
    {
        // March 2026 is reported monthly. The income of 1000 net with 190 VAT is expected in row
        // 13, and the 38 input VAT from the expense in row 38.
        var stand = UStVaFormularVorbelegung.Erstellen([Beleg(1, Belegtyp.Einnahme, 1000m, 190m), Beleg(2, Belegtyp.Ausgabe, 200m, 38m)], 2026, 3, UStVAZeitraum.Monatlich);

        var zeilen = stand.Zeilen.ToDictionary(z => z.Zeile);
        Assert.Equal((1000m, 190m, 38m), (zeilen[13].Bemessungsgrundlage, zeilen[13].Steuer, zeilen[38].Steuer));
        // Each receipt gets a hint naming the row it was suggested for.
        Assert.StartsWith("Vorschlag Zeile 13", stand.Belege.Single(b => b.BelegId == 1).Hinweis);
    }

    [Fact]
    public void DfvFormular2026_Erstellen_VorjahrMitEigenenBetraegen()
    {
        // A freshly created form must not yet carry a hint with code Berechnungsart.
        var stand = DfvFormular2026.Erstellen();
        Assert.DoesNotContain(stand.Hinweise, h => h.Code == "Berechnungsart");

        stand.VorjahrVerbleibendeVorauszahlungen = 11000.50m;
        stand.VorjahrAngerechneteSondervorauszahlung = 1000m;
        // Recalculation must run after the prior-year fields change. The expected values fit
        // 11000.50 + 1000 = 12000.50 cut to whole euros (12000), and then 12000 / 11 = 1090.9 cut
        // to 1090.
        DfvFormular2026.Neuberechnen(stand);

        Assert.Equal((12, 12000m, 1090m), (stand.Taetigkeitsmonate, stand.FormularZeile8, stand.Sondervorauszahlung));
    }

    [Fact]
    public void EuerRechner_Berechne_NachZahlungUndOhneZahlungsdatumAlsHinweis()
    {
        // Local helper for a paid receipt whose payment date may be missing.
        BelegModel Bezahlt(int id, Belegtyp typ, decimal netto, decimal ust, DateTime? am) =>
            new() { Id = id, BelegNr = id, Belegtyp = typ, Netto = netto, Ust = ust, Brutto = netto + ust, SteuersatzProzent = 19m, Bezahlt = true, Zahlungsdatum = am };

        // Receipts are assigned by payment date within the year. Receipt 3 is paid but has no
        // date, so it is left out of the sums and listed once as unassigned. The VAT liability is
        // 190 - 38 = 152.
        var bericht = EuerRechner.Berechne([Bezahlt(1, Belegtyp.Einnahme, 1000m, 190m, new(2026, 3, 5)), Bezahlt(2, Belegtyp.Ausgabe, 200m, 38m, new(2026, 3, 6)),
            Bezahlt(3, Belegtyp.Ausgabe, 50m, 9.5m, null)], new(2026, 1, 1), new(2026, 12, 31));

        Assert.Equal((1000m, 190m, 200m, 38m, 152m), (bericht.SumEinNetto, bericht.SumEinUst, bericht.SumAusNetto, bericht.SumAusUst, bericht.EndVatLiability));
        Assert.Equal(EuerHinweisGrund.BezahltOhneZahlungsdatum, Assert.Single(bericht.NichtZugeordnet).Grund);
    }

    [Fact]
    public void AveuerRechner2026_Berechnen_KarteMitUnlesbarenRegistersteuerdatenTraegtNichtsBei()
    {
        // One low-value printer from the register, with tax data "{}" and marked readable.
        var stand = AveuerRechner2026.AusRegister([new Anlagegut { Id = 1, Bezeichnung = "Drucker", Methode = AfaMethode.GeringwertigesWirtschaftsgut,
            Anschaffungsdatum = new DateTime(2026, 3, 1), AfaBeginn = new DateTime(2026, 3, 1), Bemessungsgrundlage = 500m, AnschaffungskostenNetto = 500m,
            AnlageSteuerdatenJson = "{}" }], lesbar: true);
        var karte = stand.Anlagen.Single();
        // The card's id, class, assignment, confirmations and review note are all filled in before
        // calculating.
        karte.Id = "A1"; karte.Klasse = AveuerAnlagenklasse.Bueroausstattung; karte.Zuordnung = AveuerZuordnung.VollstaendigesBetriebsvermoegen;
        karte.SelbstaendigNutzbar = karte.VoraussetzungenBestaetigt = karte.NachweiseVorhanden = karte.JahreswerteGeprueft = true; karte.Pruefvermerk = "geprüft";

        var ergebnis = AveuerRechner2026.Berechnen(stand, new DateTime(2026, 1, 1), new DateTime(2026, 12, 31));

        // The unreadable register tax data must raise a blocking hint and keep this card from
        // contributing to any form field.
        Assert.Contains(ergebnis.Hinweise, h => h.Code == "AveuerAnlageSteuerdaten" && h.Sperrend);
        Assert.Empty(ergebnis.Feldbeitraege);
    }

    [Fact]
    public void SzRechner2026_Berechnen_SchreibtZinsenUndVortraegeInIhreFelder()
    {
        // Working state with checked carry-forwards, one loan D1, and two checked interest items
        // booked against that loan: 300 for fixed assets and 200 for the rest.
        var stand = new SzArbeitsstand2026
        {
            VortragUeberUnterentnahmen = 1000m, VortragEntnahmen = 5000m, VortragEinlagen = 2000m, VortragsNachweis = "Bescheid 2025", VortraegeGeprueft = true,
            Darlehen = [new SzDarlehen2026 { Id = "D1", Bezeichnung = "Darlehen", Kreditgeber = "Bank", Nachweis = "Vertrag" }],
            Zinsen = [new SzZins2026 { Id = "Z1", DarlehenId = "D1", Art = SzZinsart2026.Anlagevermoegen, Bezeichnung = "Maschine", Betrag = 300m, VoraussetzungenGeprueft = true, Nachweis = "Auszug" },
                      new SzZins2026 { Id = "Z2", DarlehenId = "D1", Art = SzZinsart2026.Uebrige, Bezeichnung = "Konto", Betrag = 200m, VoraussetzungenGeprueft = true, Nachweis = "Auszug" }]
        };

        var felder = SzRechner2026.Berechnen(stand).Feldbeitraege;

        // Interest is split by its Art into two fields, and the three carry-forwards each land in
        // their own field unchanged.
        Assert.Equal((300m, 200m, 1000m, 5000m, 2000m), (felder["E26_056_232"], felder["E26_057_234"], felder["SZ26_016_315"], felder["SZ26_019_325"], felder["SZ26_022_335"]));
    }
}
