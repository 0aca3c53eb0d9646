/*
 * Target position of an amount in the UStVa. Ignorieren (0), the default, leaves the amount out;
 * the others name taxable, exempt and input-tax lines.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum UStVaPosition
    {
        Ignorieren = 0,

        SteuerpflichtigRegelsatz = 1,

        SteuerpflichtigErmaessigt = 2,

        SteuerfreiUebrige = 3,

        InnergemeinschaftlicheLieferung = 4,

        Ausfuhrlieferung = 5,

        NichtSteuerbarLeistungsortAusland = 6,

        Vorsteuer = 7,
    }
}
