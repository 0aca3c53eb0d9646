/*
 * Lists the deduction kinds for 2026, ending with NichtAbziehbar; Verpflegung, with value zero, is
 * the default.
 */
namespace BribeRio.SharedModels.Tax.Euer.Formular
{
    public enum EuerAbzugsart2026
    {
        Verpflegung,
        Geschenk,
        Entfernungspauschale,
        Bewirtung,
        Tagespauschale,
        ArbeitszimmerTatsaechlich,
        ArbeitszimmerJahrespauschale,
        PrivatPkwPauschale,
        PrivatPkwTatsaechlich,
        NichtAbziehbar
    }
}
