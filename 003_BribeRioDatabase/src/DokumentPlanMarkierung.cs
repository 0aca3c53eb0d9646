using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BribeRio.Database;

/// <summary>
/// Markierungs-Tausch: ersetzt den `-1`-Platzhalter durch die echte `Dokument.Id`.
/// </summary>
internal static class DokumentPlanMarkierung
{
    /// <summary>
    /// Vergleicht den aktuellen mit dem erwarteten Plan inhaltlich. Der Abgleich
    /// normalisiert Zahlen, weil eine nach JSONB geschriebene Zahl nicht identisch formatiert
    /// zurückkommen muss und Eigenschaftsreihenfolge bedeutungslos ist.
    /// </summary>
    public static bool Passt(string aktuell, string erwarteterPlan) =>
        erwarteterPlan is not null && JToken.DeepEquals(
            Normalisiere(JToken.Parse(aktuell)), Normalisiere(JToken.Parse(erwarteterPlan)));

    /// <summary>
    /// Every number becomes a decimal, so 5 and 5.0 compare equal. Objects are rebuilt property by
    /// property, and DeepEquals matches object properties by name, not position.
    /// </summary>
    private static JToken Normalisiere(JToken token) => token.Type switch
    {
        JTokenType.Float or JTokenType.Integer => new JValue(token.Value<decimal>()),
        JTokenType.Object => new JObject(
            ((JObject)token).Properties().Select(p => new JProperty(p.Name, Normalisiere(p.Value)))),
        JTokenType.Array => new JArray(((JArray)token).Select(Normalisiere)),
        _ => token.DeepClone()
    };

    public static string Ersetze(string planJson, int dokumentId)
    {
        var plan = JToken.Parse(planJson);

        // ToArray takes a snapshot, so replacing values does not disturb the query being walked.
        // Only an integer -1 is swapped; a string "-1" or any other value stays.
        foreach (var token in plan.SelectTokens("$..ErzeugteRechnungDokumentId").ToArray())
        {
            if (token.Type == JTokenType.Integer && token.Value<int>() == -1)
            {
                if (token.Parent is JProperty property)
                {
                    property.Value = dokumentId;
                }
            }
        }

        return plan.ToString(Formatting.None);
    }
}
