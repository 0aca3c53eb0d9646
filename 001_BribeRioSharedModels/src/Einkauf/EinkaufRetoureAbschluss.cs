/*
 * Decides whether a purchase return can be closed and which confirmation prompt, if any, the user
 * must answer first.
 */
namespace BribeRio.SharedModels.Einkauf;

public static class EinkaufRetoureAbschluss
{
    public static bool IstRetoure(EinkaufRetoureStatus status) => status != EinkaufRetoureStatus.Keine;

    public static bool IstErledigt(EinkaufRetoureStatus status) => status == EinkaufRetoureStatus.Erledigt;

    public static bool IstUnterwegs(EinkaufRetoureStatus status) =>
        status == EinkaufRetoureStatus.Versendet
        || status == EinkaufRetoureStatus.BeimLieferanten;

    public static bool KannAbschliessen(EinkaufRetoureStatus status) =>
        IstRetoure(status) && !IstErledigt(status);

    public static bool BrauchtRueckfrage(EinkaufRetoureStatus status, DateTime? gutschriftAm) =>
        KannAbschliessen(status) && RueckfrageSchluessel(status, gutschriftAm).Length > 0;

    /// <summary>
    /// Returns an empty key when nothing needs confirming. An open return that is not yet under way
    /// asks about shipping, and one under way without a credit date asks about the credit.
    /// </summary>
    public static string RueckfrageSchluessel(EinkaufRetoureStatus status, DateTime? gutschriftAm)
    {
        if (!KannAbschliessen(status)) return "";
        if (!IstUnterwegs(status)) return "Purchasing.Return.Confirm.NotSentYet";
        if (gutschriftAm is null) return "Purchasing.Return.Confirm.NoCreditYet";
        return "";
    }
}
