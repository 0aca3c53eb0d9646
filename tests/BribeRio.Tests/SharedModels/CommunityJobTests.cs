/*
 * Tests the community text check, which looks for names, companies, document numbers, amounts and
 * article numbers from firm data in a question.
 */
using BribeRio.SharedModels.Community;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class CommunityJobTests
{
    [Fact]
    public void CommunityTextPruefung_Pruefe_FindetNamenNummernUndBetraege()
    {
        // The check data is built from one person name, one company, the document-number prefix
        // "RE-" and one article number.
        var daten = CommunityPruefDaten.Bereite(["Hans Müller"], ["Muster GmbH"], ["RE-"], ["A-4711"]);

        var befund = CommunityTextPruefung.Pruefe("Frage", "Herr Müller von der Muster GmbH reklamiert RE-1001 über 238,00 € zu Artikel A-4711.", daten);
        Assert.Equal((true, true, false), (befund.HatHarte, befund.HatNamen, befund.Sauber));
        // The kinds are reported in a fixed order, not in text order: the name appears before the
        // company in the text, yet firma comes first. The name is found from the surname alone.
        Assert.Equal(new[] { "firma", "name", "belegnummer", "betrag", "artikelnummer" }, befund.Arten);

        // A question that contains none of these items is reported as Sauber.
        Assert.True(CommunityTextPruefung.Pruefe("Drucker", "Wie stelle ich den Standarddrucker für Lieferscheine ein?", daten).Sauber);
    }
}
