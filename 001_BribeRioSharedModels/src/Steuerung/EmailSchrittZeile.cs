/*
 * Positional record holding seven values, fixed at construction and compared by value.
 */
namespace BribeRio.SharedModels.Steuerung
{
    public sealed record EmailSchrittZeile(
        int Id,
        string Datum,
        string Von,
        string Betreff,
        int Postfach,
        bool Gelesen,
        bool Anhang);
}
