using System.Globalization;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Parser für die strukturierte <c>ExternalReferenceKey</c> der internen
/// Verrechnung.
///
/// Format:
/// <c>VERRECHNUNG:SRC:{srcRechnungId}:DST:{dstRechnungId}:{side}</c>
///
/// Beispiel:
/// <c>VERRECHNUNG:SRC:5816:DST:5817:SRC</c>
/// <c>VERRECHNUNG:SRC:5816:DST:5817:DST</c>
///
/// Der Parser ist bewusst tolerant gegenüber unbekannten Werten (keine
/// Exception) und dient als Transport-/Anzeige-Helfer, nicht als
/// Geschäftslogik-Träger — ob eine Buchung eine interne Verrechnung ist,
/// hängt an der <c>Zahlungsart = "Verrechnung"</c>.
/// </summary>
public static class VerrechnungReferenceParser
{
    public const string Prefix = "VERRECHNUNG:";
    public const string SideSrc = "SRC";
    public const string SideDst = "DST";

    /// <summary>
    /// Prefix match ignores case, so "verrechnung:" keys are accepted too.
    /// </summary>
    public static bool IsVerrechnungKey(string? externalReferenceKey) =>
        !string.IsNullOrWhiteSpace(externalReferenceKey)
        && externalReferenceKey!.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Zerlegt den Key in seine Bestandteile. Gibt <c>false</c> zurück bei
    /// fehlendem/unpassendem Prefix, falschem Segment-Count oder nicht
    /// numerischen IDs.
    /// </summary>
    public static bool TryParse(
        string? externalReferenceKey,
        out int srcRechnungId,
        out int dstRechnungId,
        out string side)
    {
        // Outputs are reset first so callers see 0 and "" on every false return.
        srcRechnungId = 0;
        dstRechnungId = 0;
        side = string.Empty;

        if (!IsVerrechnungKey(externalReferenceKey))
            return false;

        var parts = externalReferenceKey!.Split(':');
        // [VERRECHNUNG, SRC, {id}, DST, {id}, SRC|DST]
        if (parts.Length != 6)
            return false;

        if (!string.Equals(parts[1], SideSrc, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(parts[3], SideDst, StringComparison.OrdinalIgnoreCase))
            return false;

        // Invoice ids must be positive integers; zero, negative or overflowing values are
        // rejected.
        if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var src) || src <= 0)
            return false;
        if (!int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var dst) || dst <= 0)
            return false;

        var s = parts[5];
        if (!string.Equals(s, SideSrc, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(s, SideDst, StringComparison.OrdinalIgnoreCase))
            return false;

        srcRechnungId = src;
        dstRechnungId = dst;
        // Side is normalised to upper case, so callers can compare against SideSrc and SideDst
        // directly.
        side = s.ToUpperInvariant();
        return true;
    }

    /// <summary>Liefert "SRC"/"DST" oder <c>null</c> bei unlesbarem Key.</summary>
    public static string? GetSide(string? externalReferenceKey) =>
        TryParse(externalReferenceKey, out _, out _, out var side) ? side : null;
}
