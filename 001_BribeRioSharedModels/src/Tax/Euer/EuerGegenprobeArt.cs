/*
 * Outcome of a Euer cross-check. 0 means no finding; the others separate confirmation, not
 * testable, latecomers and drift kinds.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum EuerGegenprobeArt
    {
        KeineFeststellung = 0,

        Bestaetigt = 1,

        NichtPruefbar = 2,

        Nachzuegler = 3,

        BestandsdriftMitStorno = 4,

        BestandsdriftOhneStorno = 5,

        Regeldrift = 6,

        ZeitraumWeichtAb = 7,

        RahmenWeichtAb = 8,
    }
}
