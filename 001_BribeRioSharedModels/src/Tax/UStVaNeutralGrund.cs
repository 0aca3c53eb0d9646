/*
 * Why a booking is neutral for the UStVa; Ergebnisneutral (0) is the default.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum UStVaNeutralGrund
    {
        Ergebnisneutral = 0,

        Finanzamt = 1,

        EinordnungUnbekannt = 2,
    }
}
