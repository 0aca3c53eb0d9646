/*
 * Checks that FeldExtraktion reads invoice number, invoice date and the gross total from plain
 * invoice text. It also checks that RechnungsErkennung, given file name, content type, text and
 * mail metadata, rates a real invoice as certainly an invoice and an offer as no invoice.
 */
using BribeRio.SharedModels.RechnungsRadar;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class RechnungsRadarJobTests
{
    /// <summary>
    /// The expected amount is the 238,00 total line, not the 200,00 net line, and the German date
    /// and decimal comma must be parsed.
    /// </summary>
    private const string Rechnung = "Rechnung\nMuster GmbH\nRechnungsnummer: RE-2026-0815\nRechnungsdatum: 14.03.2026\nNetto 200,00 EUR\nUSt 19 % 38,00 EUR\nGesamtbetrag: 238,00 EUR";

    private static RechnungsMerkmale Merkmale(string datei, string text) => new()
    {
        Dateiname = datei, ContentType = "application/pdf", Text = text, MailBetreff = "Ihre Unterlagen", MailAbsender = "info@muster.de", MailAbsenderName = "Muster GmbH"
    };

    [Fact]
    public void FeldExtraktion_Lies_UndRechnungsErkennung_Beurteile()
    {
        var felder = FeldExtraktion.Lies(Rechnung);
        Assert.Equal(("RE-2026-0815", (DateTime?)new DateTime(2026, 3, 14), (decimal?)238.00m), (felder.RechnungsNr, felder.RechnungsDatum, felder.Betrag));

        Assert.Equal(RechnungsStufe.SicherRechnung, RechnungsErkennung.Beurteile(Merkmale("Rechnung_RE-2026-0815.pdf", Rechnung)).Stufe);
        // The same sender and subject are used here, so only file name and text decide that an
        // offer with its own number and total is not an invoice.
        Assert.Equal(RechnungsStufe.KeineRechnung, RechnungsErkennung.Beurteile(Merkmale("Angebot_4711.pdf", "Angebot\nNr. AN-4711\nGesamt 500,00 EUR")).Stufe);
    }
}
