/*
 * Checks the ranking of customer names by similarity to a search name.
 */
using BribeRio.SharedModels.Ai;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class KundenJobTests
{
    [Fact]
    public void CustomerNameSimilarity_Rank_UmlauteRechtsformUndTippfehler()
    {
        (int Id, string Name)[] kunden = [(1, "Mueller Bau"), (2, "Müller Bau GmbH"), (3, "Müller Bäckerei"), (4, "Schmidt Bau"), (2, "Mueler Bau")];

        var treffer = CustomerNameSimilarity.Rank("Müller Bau", kunden, k => k.Name, k => k.Id);

        // Only the entries equal to "Müller Bau" after treating "ü" as "ue" and ignoring "GmbH"
        // score 1.0; the result holds just these two.
        Assert.Equal(new[] { (1, "Mueller Bau", 1.0), (2, "Müller Bau GmbH", 1.0) }, treffer.Select(t => (t.StableId, t.DisplayName, t.Score)));
    }
}
