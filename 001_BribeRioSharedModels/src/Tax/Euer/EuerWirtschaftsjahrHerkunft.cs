/*
 * Source of the fiscal year; FestVerdrahtet (0) is the default value.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum EuerWirtschaftsjahrHerkunft
    {
        FestVerdrahtet = 0,

        FirmaWirtschaftsjahr = 1,
    }
}
