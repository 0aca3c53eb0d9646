/*
 * Maps whether an invoice is required and whether one is present to a three-state mark. It then
 * turns that mark into an icon name and a text key for the purchasing overview.
 */
namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Rechnet den Rechnungs-Haken (✓/✗/−) für die Einkaufsübersicht.
/// </summary>
public static class EinkaufRechnungHakenRechner
{
    public static EinkaufRechnungHaken Ermittle(bool erforderlich, bool liegtVor)
    {
        // A present invoice counts as Vorhanden even when none is required, so erforderlich only
        // matters when none exists.
        if (liegtVor)
        {
            return EinkaufRechnungHaken.Vorhanden;
        }

        return erforderlich
            ? EinkaufRechnungHaken.Fehlt
            : EinkaufRechnungHaken.NichtNoetig;
    }

    /// <summary>
    /// Every value other than Vorhanden or Fehlt, NichtNoetig included, falls through to the minus
    /// icon.
    /// </summary>
    public static string Zeichen(EinkaufRechnungHaken haken) => haken switch
    {
        EinkaufRechnungHaken.Vorhanden => "CheckBold",
        EinkaufRechnungHaken.Fehlt => "Close",
        _ => "Minus"
    };

    public static string TextSchluessel(EinkaufRechnungHaken haken) => haken switch
    {
        EinkaufRechnungHaken.Vorhanden => "Purchasing.InvoiceMark.Present",
        EinkaufRechnungHaken.Fehlt => "Purchasing.InvoiceMark.Missing",
        _ => "Purchasing.InvoiceMark.NotRequired"
    };
}
