/*
 * Maps a payment type to a display label, an amount hint and a tooltip for internal settlements. A
 * booking counts as a settlement only when its payment type equals "Verrechnung", ignoring case.
 * Every other type keeps its own text as the label and gets an empty hint and tooltip.
 */
namespace BribeRio.SharedModels.Services;

/// <summary>
/// Zentrale, zahlungsart-basierte Anzeigelogik für interne Verrechnungen.
/// </summary>
public static class VerrechnungAnzeige
{
    public const string Label = "Interne Verrechnung";

    public const string BetragHinweisPositiv = "Guthaben angewendet";
    public const string BetragHinweisNegativ = "Guthaben reduziert";
    public const string BetragHinweisNull = "Verrechnung";

    /// <summary>
    /// The match reuses BetragHinweisNull, whose text is the settlement payment type.
    /// </summary>
    public static bool IsVerrechnung(string? zahlungsart) =>
        string.Equals(zahlungsart, BetragHinweisNull, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Non-settlement types pass through unchanged, and null becomes an empty string.
    /// </summary>
    public static string ResolveLabel(string? zahlungsart) =>
        IsVerrechnung(zahlungsart) ? Label : zahlungsart ?? string.Empty;

    public static string ResolveBetragHinweis(string? zahlungsart, decimal betrag)
    {
        if (!IsVerrechnung(zahlungsart)) return string.Empty;
        // The sign picks the hint: positive means credit applied, negative means credit reduced,
        // and zero gives the plain settlement word.
        if (betrag > 0m) return BetragHinweisPositiv;
        if (betrag < 0m) return BetragHinweisNegativ;
        return BetragHinweisNull;
    }

    public const string TooltipBase =
        "Diese Buchung ist eine interne Verrechnung. Es wurde keine Bankbuchung erzeugt.";

    public static string ResolveTooltip(string? zahlungsart, string? externalReferenceKey)
    {
        if (!IsVerrechnung(zahlungsart)) return string.Empty;
        // Only a reference key that fully parses adds the source and target invoice numbers on a
        // second line. Otherwise the base text is shown alone.
        if (VerrechnungReferenceParser.TryParse(
                externalReferenceKey, out var src, out var dst, out _))
        {
            return $"{TooltipBase}{Environment.NewLine}Verrechnung zwischen Rechnung {src} und Rechnung {dst}.";
        }
        return TooltipBase;
    }
}
