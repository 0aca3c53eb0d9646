/*
 * Fiscal-year lookup outcome. Aufgeloest (0), resolved, is the default value.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum WirtschaftsjahrBefund
    {
        Aufgeloest = 0,

        KeineHinterlegteZeile = 1,

        ZeileUnbrauchbar = 2,

        NichtLesbar = 3,
    }
}
