/*
 * Checks late-payment interest, the base rate table, the start of default, dunning deadlines and
 * the combined dunning interest. Interest is split into sections at each base rate change and at
 * each dated payment. Each section is rounded to cents before the sections are summed: 3.09 + 2.81
 * = 5.90, and 2.74 + 3.45 = 6.19.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Mahnwesen;
using BribeRio.SharedModels.Services;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class MahnwesenTests
{
    [Fact]
    public void Verzugszinsen_Berechne_TeiltBeimBasiszinsWechsel()
    {
        // Faellig 20.6.2025: Zinsen ab 21.6.; Basiszins 2,27 bis 30.6., ab 1.7.2025 1,27; Unternehmer +9.
        var e = Verzugszinsen.Berechne(1000m, [], new DateTime(2025, 6, 20), new DateTime(2025, 7, 10), 9m);

        // Default starts the day after the due date, and the key date counts: 21 to 30 June is 10
        // days and 1 to 10 July is 10 days, 20 in all.
        Assert.Equal(new DateTime(2025, 6, 21), e.Verzugsbeginn);
        Assert.Equal(20, e.Tage);
        // Each section's yearly rate is the base rate plus the surcharge of 9.
        Assert.Equal(new[] { 11.27m, 10.27m }, e.Abschnitte.Select(a => a.SatzProJahr));
        // 1000 * 11,27 % * 10/365 = 3,0877 -> 3,09; 1000 * 10,27 % * 10/365 = 2,8137 -> 2,81.
        Assert.Equal(new[] { 3.09m, 2.81m }, e.Abschnitte.Select(a => a.Zinsen));
        Assert.Equal(5.90m, e.Zinsen);
    }

    [Fact]
    public void Verzugszinsen_BerechneAb_ZahlungMindertAbIhremTag()
    {
        // The undated 100 lowers 1100 to 1000 from the start. The payment of 400 lowers it to 600
        // from its own day on. The fixed rate of 10 replaces base rate plus surcharge.
        var e = Verzugszinsen.BerechneAb(1100m, [new DatierteZahlung(new DateTime(2025, 1, 11), 400m)],
            new DateTime(2025, 1, 1), new DateTime(2025, 1, 31), zuschlag: 9m, festerSatz: 10m, undatiert: 100m);

        // 1.-10.1.: 1000 * 10 % * 10/365 = 2,74; 11.-31.1.: 600 * 10 % * 21/365 = 3,45.
        Assert.Equal(new[] { (1000m, 10), (600m, 21) }, e.Abschnitte.Select(a => (a.Betrag, a.Tage)));
        // Here the start date itself is the first interest day (1–10 January is 10 days), unlike
        // Berechne, which starts the day after the due date.
        Assert.Equal(6.19m, e.Zinsen);
        // A payment larger than the amount on the first day gives zero interest rather than a
        // negative value.
        Assert.Equal(0m, Verzugszinsen.BerechneAb(500m, [new DatierteZahlung(new DateTime(2025, 1, 1), 600m)],
            new DateTime(2025, 1, 1), new DateTime(2025, 1, 31), 9m).Zinsen);
    }

    [Fact]
    public void Verzugszinsen_VorDemErstenZinstag_KeineZinsen()
    {
        // With the key date equal to the due date, default would begin on 11 May, so no day is
        // counted and the interest is 0.
        var e = Verzugszinsen.Berechne(1000m, [], new DateTime(2025, 5, 10), new DateTime(2025, 5, 10), 5m);
        Assert.Equal((0m, 0, new DateTime(2025, 5, 11)), (e.Zinsen, e.Tage, e.Verzugsbeginn));
    }

    [Fact]
    public void Basiszins_Am_WechselGiltAbSeinemTag()
    {
        // At 23:00 on 30 June the old rate still holds; the change applies from its own day.
        Assert.Equal(3.62m, Basiszins.Am(new DateTime(2024, 6, 30, 23, 0, 0)));
        Assert.Equal(3.37m, Basiszins.Am(new DateTime(2024, 7, 1)));
        Assert.Equal(0.12m, Basiszins.Am(new DateTime(2010, 5, 1)));
        // A change falling on the end date is listed.
        Assert.Equal(new[] { new DateTime(2024, 7, 1) }, Basiszins.Wechsel(new DateTime(2024, 1, 1), new DateTime(2024, 7, 1)));
    }

    [Fact]
    public void Verzugsbeginn_Ermittle_BestaetigterTagNieVorFaelligkeit()
    {
        // The due date carries a time of day; the first interest day is still the whole next day,
        // 11 March.
        var faellig = new DateTime(2025, 3, 10, 15, 0, 0);
        // Builds a note with the given day as a confirmed start of default, revoked if requested.
        Verzugsbeginn Mit(DateTime tag, bool widerrufen = false) => Verzugsbeginn.Ermittle(faellig,
            new VerzugsbeginnVermerk(1, tag, VerzugsbeginnGrund.Sonstiges, "Akte", widerrufen, DateTime.Today, Guid.Empty, 1));

        Assert.Equal((new DateTime(2025, 3, 11), VerzugsbeginnQuelle.Angenommen), (Verzugsbeginn.Ermittle(faellig, null).ErsterZinstag, Verzugsbeginn.Ermittle(faellig, null).Quelle));
        var frueh = Mit(new DateTime(2025, 3, 8));
        // A confirmed day before the due date is raised to the first possible day and flagged
        // VorFaelligkeitBegrenzt.
        Assert.Equal((new DateTime(2025, 3, 11), true, true), (frueh.ErsterZinstag, frueh.IstBestaetigt, frueh.VorFaelligkeitBegrenzt));
        Assert.Equal((new DateTime(2025, 3, 20), false), (Mit(new DateTime(2025, 3, 20)).ErsterZinstag, Mit(new DateTime(2025, 3, 20)).VorFaelligkeitBegrenzt));
        // A revoked note is ignored, so the start falls back to Angenommen.
        Assert.Equal(VerzugsbeginnQuelle.Angenommen, Mit(new DateTime(2025, 3, 20), widerrufen: true).Quelle);
    }

    [Fact]
    public void MahnFrist_Wirksam_AlteBuchungBekommtSiebenTage()
    {
        var mahntag = new DateTime(2025, 4, 1, 14, 30, 0);
        // Without a deadline on the reminder, seven days after the reminder date apply, with the
        // time dropped.
        Assert.Equal(new DateTime(2025, 4, 8), MahnFrist.Wirksam(new MahnungModel { MahnDatum = mahntag }));
        // An explicit deadline is used as a date only, without its time.
        Assert.Equal(new DateTime(2025, 4, 20), MahnFrist.Wirksam(new MahnungModel { MahnDatum = mahntag, Zahlungsfrist = new DateTime(2025, 4, 20, 9, 0, 0) }));
        // Negative days never move the deadline before the reminder day.
        Assert.Equal(new DateTime(2025, 4, 1), MahnFrist.Berechne(mahntag, -3));
    }

    [Fact]
    public void MahnFrist_AbgelaufenErstAmFolgetag_SpaetesteFristGilt()
    {
        var frist = new DateTime(2025, 4, 8);
        // A deadline runs out only on the following day; 23 hours later it is still open.
        Assert.False(MahnFrist.IstAbgelaufen(frist, frist.AddHours(23)));
        Assert.True(MahnFrist.IstAbgelaufen(frist, frist.AddDays(1)));
        // Null and DateTime.MinValue are skipped, and the latest date is returned.
        Assert.Equal(frist, MahnFrist.Spaeteste([new DateTime(2025, 4, 1), null, DateTime.MinValue, frist, new DateTime(2025, 4, 5)]));
    }

    [Fact]
    public void MahnZinsen_Berechne_ZahlungenMindernAbIhremTag()
    {
        // Balance of 1000 total with 300 paid, matching the single payment line dated 21 January.
        var eingabe = new MahnZinsEingabe
        {
            Rechnung = new Dokument { Faelligkeitsdatum = new DateTime(2025, 1, 10) },
            Saldo = RechnungOffenePostenService.Berechne(1000m, 300m, 0m),
            Zahlungszeilen = [new ZahlungseingangModel { Betrag = 300m, Zahlungsart = "Bank", Zahlungsdatum = new DateTime(2025, 1, 21) }],
            KundenartVonHand = Kundenart.Unternehmer,
            Stichtag = new DateTime(2025, 1, 31),
            Vorgabe = MahnZinsVorgabe.Gesetzlich,
        };

        // Basiszins 2,27 + 9: 1000 * 11,27 % * 10/365 = 3,09; 700 * 11,27 % * 11/365 = 2,38.
        var datiert = MahnZinsen.Berechne(eingabe);
        // Interest runs 11 to 31 January, 21 days: 10 days on 1000, then 11 days on 700 from the
        // payment day on.
        Assert.Equal((5.47m, 21, true), (datiert.Zinsen, datiert.Tage, datiert.Datiert));
        // No confirmed start note exists, so the start is marked as assumed.
        Assert.Equal(new[] { MahnZinsHinweis.VerzugsbeginnAngenommen }, datiert.Hinweise);

        // Ohne Zahlungszeilen mindert die Zahlungssumme undatiert von Beginn an: 700 * 11,27 % * 21/365 = 4,54.
        var undatiert = MahnZinsen.Berechne(eingabe with { Zahlungszeilen = null });
        Assert.Equal((4.54m, false), (undatiert.Zinsen, undatiert.Datiert));
        Assert.Contains(MahnZinsHinweis.ZahlungOhneDatum, undatiert.Hinweise);

        // Vorgabe Keine yields no interest at all.
        Assert.Equal(0m, MahnZinsen.Berechne(eingabe with { Vorgabe = MahnZinsVorgabe.Keine }).Zinsen);
        // With no manual customer type, the customer data gives Unternehmer and the surcharge of
        // 9, matching the manual case's 5.47.
        var firma = MahnZinsen.Berechne(eingabe with { KundenartVonHand = null, Kunde = new Kunde { Anrede = "Firma", Nachname = "Muster GmbH" } });
        Assert.Equal((Kundenart.Unternehmer, 9m, 5.47m), (firma.Kundenart, firma.Zuschlag, firma.Zinsen));
    }
}
