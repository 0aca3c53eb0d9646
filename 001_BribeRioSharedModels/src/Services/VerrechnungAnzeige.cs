using System.Globalization;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Einheitliche Anzeige fuer interne Verrechnungsbuchungen. Buchungen mit der Zahlungsart
/// <c>Verrechnung</c> sind Forderungsverrechnung/Guthabenverbrauch innerhalb einer Firma:
/// sie duerfen nicht wie ein normaler Bankeingang oder eine Bankausgabe aussehen und nie
/// mit <c>Rechnung {id}</c> als Bankzahlung bezeichnet werden.
///
/// Reine In-Memory-Hilfen ohne I/O (Unit-testbar, kompilierbar in WASM/Desktop).
/// </summary>
public static class VerrechnungAnzeige
{
    /// <summary>Bezeichnung der Verrechnung (z. B. in Zeilen/Spalten "Zahlungsart"/"Art").</summary>
    public const string Label = "Interne Verrechnung";

    /// <summary>Hinweistext fuer Gutschrift (positiv, neue Korrektur).</summary>
    public const string BetragHinweisPositiv = "Guthaben angewendet";

    /// <summary>Hinweistext fuer Korrektur (negativ, reduziert positiven Saldo).</summary>
    public const string BetragHinweisNegativ = "Guthaben reduziert";

    /// <summary>Hinweistext bei Betrag 0; zugleich die Zahlungsart der Verrechnung.</summary>
    public const string BetragHinweisNull = "Verrechnung";

    /// <summary>Fester Tooltip-Text fuer Verrechnungsbuchungen.</summary>
    public const string TooltipBase = "Diese Buchung ist eine interne Verrechnung. Es wurde keine Bankbuchung erzeugt.";

    /// <summary>Text mit Gegenrechnung aus dem ExternalReferenceKey.</summary>
    public const string TooltipGegenseite = "Verrechnung zwischen Rechnung {0} und Rechnung {1}.";

    /// <summary>
    /// Lookup keys for the texte delegate; the German constants above are the fallbacks. If a key
    /// is renamed and the lookup has no text for it, the German fallback shows.
    /// </summary>
    public const string LabelSchluessel = "Accounting.Offset.Label";
    public const string BetragHinweisPositivSchluessel = "Accounting.Offset.CreditApplied";
    public const string BetragHinweisNegativSchluessel = "Accounting.Offset.CreditReduced";
    public const string BetragHinweisNullSchluessel = "Accounting.Kind.Offset";
    public const string TooltipSchluessel = "Accounting.Offset.Tooltip";
    public const string TooltipGegenseiteSchluessel = "Accounting.Offset.TooltipBetween";

    /// <summary>
    /// Matches BetragHinweisNull case-insensitively and null never matches. Changing that constant
    /// therefore changes which bookings count as offsets.
    /// </summary>
    public static bool IsVerrechnung(string? zahlungsart)
        => string.Equals(zahlungsart, BetragHinweisNull, StringComparison.OrdinalIgnoreCase);

    /// <summary>Einheitliche Bezeichnung der Verrechnung; andere Zahlungsarten unveraendert.</summary>
    public static string ResolveLabel(string? zahlungsart, Func<string, string>? texte = null)
        => IsVerrechnung(zahlungsart)
            ? Text(texte, LabelSchluessel, Label)
            : zahlungsart ?? string.Empty;

    /// <summary>
    /// Hinweistext fuer den Betrag: Gutschrift / Korrektur.
    /// Nur bei Zahlungsart <see cref="BetragHinweisNull"/> aussagekraeftig, sonst leer.
    /// </summary>
    public static string ResolveBetragHinweis(string? zahlungsart, decimal betrag, Func<string, string>? texte = null)
    {
        // Other payment kinds get no amount hint.
        if (!IsVerrechnung(zahlungsart))
            return string.Empty;

        if (betrag > 0m) return Text(texte, BetragHinweisPositivSchluessel, BetragHinweisPositiv);
        if (betrag < 0m) return Text(texte, BetragHinweisNegativSchluessel, BetragHinweisNegativ);
        // A zero amount falls back to the plain payment-kind text.
        return Text(texte, BetragHinweisNullSchluessel, BetragHinweisNull);
    }

    /// <summary>
    /// Voll erklaerender Tooltip fuer Verrechnung — mit Gegenrechnung, wenn der
    /// <paramref name="externalReferenceKey"/> im Verrechnungsformat vorliegt.
    /// </summary>
    public static string ResolveTooltip(string? zahlungsart, string? externalReferenceKey, Func<string, string>? texte = null)
    {
        if (!IsVerrechnung(zahlungsart))
            return string.Empty;

        var basis = Text(texte, TooltipSchluessel, TooltipBase);
        // The second line is added only when the whole key parses. The side is not used here.
        if (VerrechnungReferenceParser.TryParse(externalReferenceKey, out var srcId, out var dstId, out _))
        {
            var zweit = Text(texte, TooltipGegenseiteSchluessel, TooltipGegenseite);
            // A translated template may use only {0} and {1}; a higher placeholder index makes
            // string.Format throw FormatException.
            return basis + Environment.NewLine + string.Format(CultureInfo.CurrentCulture, zweit, srcId, dstId);
        }
        return basis;
    }

    private static string Text(Func<string, string>? texte, string schluessel, string deutsch)
    {
        string? text;
        // A failing lookup is treated like a missing text, so display never fails because of
        // translation.
        try { text = texte is null ? null : texte(schluessel); }
        catch { text = null; }

        // A blank result, the bare key or "[key]" counts as a missing translation, and the German
        // default is used.
        return string.IsNullOrWhiteSpace(text)
            || string.Equals(text, schluessel, StringComparison.Ordinal)
            || string.Equals(text, "[" + schluessel + "]", StringComparison.Ordinal)
            ? deutsch
            : text;
    }
}
