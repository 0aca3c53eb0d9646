/*
 * Checks how the receivable assessment sorts one fixed case (invoice 5, customer 9) by its
 * classification part, notes and current processing state at a fixed key date. It asserts the
 * resulting case group, next step, processing state and priority. The mail view for a note is also
 * checked: without mail rights, the view hides the source id and excerpt but leaves the note
 * itself unchanged.
 */
using BribeRio.SharedModels.Forderungsanalyse;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class ForderungsanalyseTests
{
    private static readonly DateTime Stichtag = new(2025, 6, 1);

    /// <summary>
    /// The null-forgiving `teil!` lets a test pass a null classification part, which drives the
    /// path where no classification exists.
    /// </summary>
    private static ForderungsBewertungsErgebnis Bewerte(ForderungsEinteilungsteil? teil, IReadOnlyList<ForderungVermerk>? vermerke = null, string stand = "offen") =>
        ForderungsBewertung.Bewerte(new ForderungsBewertungsEingabe(
            new ForderungsFall { RechnungId = 5, RechnungNr = "RE-5", KundeId = 9, Einteilung = "mahnbar", NaechsteAktion = "vorbereiten", Bearbeitungsstand = stand },
            new ForderungsFallDaten { Einteilung = teil! }, vermerke ?? [], Stichtag, []));

    [Fact]
    public void ForderungsBewertung_Bewerte_FallgruppeNachVorrang()
    {
        var vorbereitbar = Bewerte(new ForderungsEinteilungsteil());
        Assert.Equal(("vorbereitbar", "vorbereiten", "ausgewertet"), (vorbereitbar.Fallgruppe, vorbereitbar.NaechsterSchritt, vorbereitbar.Bearbeitungsstand));

        // A dunning stop on the customer wins over the default group "vorbereitbar".
        Assert.Equal("mahnstopp", Bewerte(new ForderungsEinteilungsteil { MahnstoppKunde = true }).Fallgruppe);

        // Eine bestaetigte Zahlungszusage ab dem Stichtag haelt auch einen mahnbaren Fall zurueck.
        var zusage = new ForderungVermerk { Id = 1, RechnungId = 5, Art = "zusage", Status = "bestaetigt", Datum = Stichtag };
        Assert.Equal("abwarten", Bewerte(new ForderungsEinteilungsteil(), [zusage]).Fallgruppe);

        // The note is bound by KundeId, not RechnungId, yet a confirmed dispute on customer 9
        // still makes invoice 5 a "klaerfall" with state "ungeklaert".
        var streit = new ForderungVermerk { Id = 2, KundeId = 9, Art = "streit", Status = "bestaetigt" };
        var klaerfall = Bewerte(new ForderungsEinteilungsteil(), [streit]);
        Assert.Equal(("klaerfall", "ungeklaert"), (klaerfall.Fallgruppe, klaerfall.Bearbeitungsstand));
    }

    [Fact]
    public void ForderungsMailSicht_Fuer_VermerkOhneMailrechtOhneEingangsId()
    {
        var vermerk = new ForderungVermerk { Id = 3, RechnungId = 5, Art = "zusage", QuelleArt = "mail_eingang", QuelleId = "42", QuelleAuszug = "Wir zahlen am Freitag." };

        var sicht = ForderungsMailSicht.Fuer(vermerk, mailRecht: false, _ => true);
        Assert.Equal(("mail_eingang", null, null), (sicht.QuelleArt, sicht.QuelleId, sicht.QuelleAuszug));
        // The note still holds "42", so Fuer builds a separate view instead of blanking fields on
        // the note.
        Assert.Equal("42", vermerk.QuelleId);
    }

    [Fact]
    public void ForderungsBewertung_Bewerte_OhneEinteilungOderAusgeschlossen()
    {
        // Without a classification the passed state "fehler" is kept, the group stays "offen" and
        // the step is SchrittAuswerten.
        var ohne = Bewerte(null, stand: "fehler");
        Assert.Equal(("fehler", "offen", ForderungsBewertung.SchrittAuswerten), (ohne.Bearbeitungsstand, ohne.Fallgruppe, ohne.NaechsterSchritt));

        // The state "ausgeschlossen" overrides the classification: the group becomes
        // "ausgeschlossen", the step "keine" and the priority 0.
        var aus = Bewerte(new ForderungsEinteilungsteil(), stand: "ausgeschlossen");
        Assert.Equal(("ausgeschlossen", "keine", 0), (aus.Fallgruppe, aus.NaechsterSchritt, aus.Prioritaet));
    }
}
