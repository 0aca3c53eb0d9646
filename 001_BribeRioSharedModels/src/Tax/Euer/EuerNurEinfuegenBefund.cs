/*
 * Insert-only check result. Note that 0, the default, means the table is missing.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum EuerNurEinfuegenBefund
    {
        TabelleFehlt = 0,

        Gesichert = 1,

        NichtGesichert = 2,

        NichtPruefbar = 3,

        PruefungFehlgeschlagen = 4,
    }
}
