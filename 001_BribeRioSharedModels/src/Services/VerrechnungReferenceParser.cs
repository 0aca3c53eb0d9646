using System.Globalization;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Einheitliches Parsen des ExternalReferenceKey fuer interne Verrechnungsbuchungen.
///
/// Die Darstellung muss genau dieses akzeptierte Eingabeformat kennen, sonst bleibt die
/// uebliche Bankrechnung-Darstellung stehen.
///
/// Erwartetes Format:
/// <code>VERRECHNUNG:SRC:{srcRechnungId}:DST:{dstRechnungId}:{side}</code>
/// </summary>
public static class VerrechnungReferenceParser
{
    /// <summary>Fester Prefix des erwarteten Schluessels.</summary>
    public const string Prefix = "VERRECHNUNG:";

    /// <summary>Literaler Sektions-Marker vor der Quellrechnung.</summary>
    public const string SideSrc = "SRC";

    /// <summary>Literaler Sektions-Marker vor der Zielrechnung.</summary>
    public const string SideDst = "DST";

    /// <summary>
    /// True, wenn <paramref name="externalReferenceKey"/> im Verrechnungsformat vorliegt.
    /// </summary>
    public static bool IsVerrechnungKey(string? externalReferenceKey)
    {
        if (string.IsNullOrWhiteSpace(externalReferenceKey))
            return false;
        // This checks the prefix only and ignores case; such a key can still fail TryParse.
        return externalReferenceKey.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Akzeptiert exakt-Form <c>VERRECHNUNG:SRC:{pos}:DST:{pos}:{side}</c>.
    /// Gibt <c>false</c> fuer null/leere/abweichende Varianten.
    /// </summary>
    public static bool TryParse(string? externalReferenceKey, out int srcRechnungId, out int dstRechnungId, out string side)
    {
        // Outputs are reset first, so a failure always leaves 0, 0 and "".
        srcRechnungId = 0;
        dstRechnungId = 0;
        side = string.Empty;

        if (!IsVerrechnungKey(externalReferenceKey))
            return false;

        // There must be exactly six parts, so extra colons are rejected. Example:
        // "VERRECHNUNG:SRC:12:DST:34:SRC" gives 12, 34 and "SRC".
        var teile = externalReferenceKey!.Split(':');
        if (teile.Length != 6)
            return false;

        if (!string.Equals(teile[1], SideSrc, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(teile[3], SideDst, StringComparison.OrdinalIgnoreCase))
            return false;

        // NumberStyles.Integer allows surrounding whitespace and a sign, so "+12" is accepted,
        // while "0" and "-3" fail the positive check.
        if (!int.TryParse(teile[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var src) || src <= 0)
            return false;
        if (!int.TryParse(teile[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var dst) || dst <= 0)
            return false;

        var markierung = teile[5];
        if (!string.Equals(markierung, SideSrc, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(markierung, SideDst, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        srcRechnungId = src;
        dstRechnungId = dst;
        // The side is upper-cased, so "src" is returned as "SRC".
        side = markierung.ToUpperInvariant();
        return true;
    }

    /// <summary>"SRC" / "DST" fuer Gutschrift-/Korrektur-Text; null, wenn kein Verrechnungskey.</summary>
    public static string? GetSide(string? externalReferenceKey)
        => TryParse(externalReferenceKey, out _, out _, out var s) ? s : null;
}
