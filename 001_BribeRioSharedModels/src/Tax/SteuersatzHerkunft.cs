/*
 * Origin of a tax rate: marketplace data, a decision, a manual override, an import default or a
 * rule set. Unbekannt (0) is the default.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum SteuersatzHerkunft
    {
        Unbekannt = 0,

        MarktplatzRohdaten = 1,

        MarktplatzEinbehalten = 2,

        FiktiverLieferer = 3,

        Entscheidung = 4,

        ManuellUebersteuert = 5,

        ImportVoreinstellung = 6,
        GepruefteManuelleAenderung = 7,
        RegelwerkOderTaxCode = 8,
    }
}
