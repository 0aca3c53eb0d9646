/*
 * Checks the HR evaluation CSV builder and the interface key helper. The CSV must quote fields
 * that contain the separator, and it must reject an invalid month. A key freshly made by Neu must
 * match only its own hash.
 */
using BribeRio.SharedModels.HrAuswertung;
using BribeRio.SharedModels.Schnittstelle;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class HilfenJobTests
{
    [Fact]
    public void CsvFelderMitTrennzeichenInAnfuehrung_SchluesselPasstNurZuSeinemHash()
    {
        MitarbeiterRanglisteItem[] rangliste = [new() { Rang = 1, MitarbeiterName = "Berg; \"Anna\"", Abteilung = "Lager", GesamtKosten = 1234.5m, AnwesenheitsQuote = 97.0 }];

        var zeilen = MitarbeiterAuswertungCsvBuilder.Baue(2026, 3, null, rangliste, null, [], [], [], []).Split(Environment.NewLine);

        Assert.Equal("HR-Auswertung;Jahr 2026;März;Alle Abteilungen", zeilen[0]);
        // The name holds ';' and quotes, so it is wrapped in quotes with the inner quotes doubled.
        // Amounts use German format, 1234.5 becoming "1.234,50", and the quota keeps one decimal.
        Assert.Equal("1;\"Berg; \"\"Anna\"\"\";Lager;1.234,50;0,00;0,00;97,0", zeilen[4]);
        // Month 13 is outside 1–12 and throws instead of producing a file.
        Assert.Throws<ArgumentOutOfRangeException>(() => MitarbeiterAuswertungCsvBuilder.Baue(2026, 13, null, rangliste, null, [], [], [], []));

        var (schluessel, hash, _) = SchnittstelleSchluessel.Neu();
        // A single appended character makes Passt fail, so the hash check is exact.
        Assert.Equal((true, true, false), (SchnittstelleSchluessel.FormIstGueltig(schluessel), SchnittstelleSchluessel.Passt(hash, schluessel), SchnittstelleSchluessel.Passt(hash, schluessel + "x")));
    }
}
