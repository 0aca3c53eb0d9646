using System.Globalization;
using System.Net.Http;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace BribeRio.Installer.Services;

/// <summary>Gemerkte SQL-Verbindung.</summary>
public sealed class LocalSqlDaten
{
    public string ConnectionString { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public DateTime SavedAt { get; set; }
}

/// <summary>
/// Liest, vergleicht und zeigt Programmfassungen im Format <c>vVersion-Kanal.Nummer+Build</c>.
/// Der Teil nach <c>+</c> bleibt beim Vergleich draußen. Eine Fassung ohne Kanal ist neuer als
/// jede mit Kanal; numerische Kanalteile werden als Zahl verglichen (1.0.0-rc.9 &lt; 1.0.0-rc.10),
/// andere ohne Beachtung der Groß-/Kleinschreibung.
/// </summary>
public static class ProgrammFassung
{
    /// <summary>
    /// Zerlegt eine Fassung in die Kernversion (2 bis 4 Zahlen) und die Kanalteile.
    /// Ungültige oder fehlende Werte ergeben <c>null</c>.
    /// </summary>
    public static (Version Kern, string[] Vorab)? Lies(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim();
        // Dropping a leading "v" makes "v1.0.0" and "1.0.0" read the same.
        if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase)) s = s[1..];
        var plus = s.IndexOf('+');
        // The part after "+" is removed before looking for "-", so a hyphen after "+" never starts
        // a channel.
        if (plus >= 0) s = s[..plus];

        // Only the first hyphen splits; later hyphens stay inside channel parts.
        var strich = s.IndexOf('-');
        var kern = strich >= 0 ? s[..strich] : s;
        var vorab = strich >= 0 ? s[(strich + 1)..] : "";
        // A trailing "-" with nothing after it is invalid.
        if (strich >= 0 && vorab.Length == 0) return null;

        var teile = kern.Split('.');
        if (teile.Length < 2 || teile.Length > 4) return null;
        var zahlen = new int[4];
        for (var i = 0; i < teile.Length; i++)
        {
            // NumberStyles.None rejects signs and spaces, and values beyond int range also fail.
            if (!int.TryParse(teile[i], NumberStyles.None, CultureInfo.InvariantCulture, out zahlen[i])) return null;
        }

        var kennungen = vorab.Length == 0 ? Array.Empty<string>() : vorab.Split('.');
        // Empty parts, as in "rc..1", or characters other than ASCII letters, digits and "-" make
        // the whole value invalid.
        if (kennungen.Any(k => k.Length == 0 || !k.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))) return null;

        return (new Version(zahlen[0], zahlen[1], zahlen[2], zahlen[3]), kennungen);
    }

    /// <summary>
    /// Vergleicht kanonische Produktfassungen eines Programms: <c>-1</c>, wenn <paramref name="a"/> älter,
    /// <c>1</c>, wenn neuer, sonst <c>0</c>. Bei einer fehlenden oder ungültigen Seite bleibt
    /// das Ergebnis offen (<c>null</c>) statt einer willkürlichen Ordnung.
    /// </summary>
    public static int? Vergleiche(string? a, string? b)
    {
        var l = Lies(a);
        var r = Lies(b);
        if (l == null || r == null) return null;

        var numerisch = l.Value.Kern.CompareTo(r.Value.Kern);
        if (numerisch != 0) return Math.Sign(numerisch);

        var va = l.Value.Vorab;
        var vb = r.Value.Vorab;
        // A version without a channel ranks above any with one: 1.0.0 > 1.0.0-rc.
        if (va.Length == 0 || vb.Length == 0) return (va.Length == vb.Length) ? 0 : (va.Length == 0 ? 1 : -1);

        for (var i = 0; i < Math.Min(va.Length, vb.Length); i++)
        {
            var teil = Teil(va[i], vb[i]);
            if (teil != 0) return teil;
        }
        // With an equal prefix the longer channel wins: "rc" < "rc.1".
        return Math.Sign(va.Length - vb.Length);
    }

    private static int Teil(string a, string b)
    {
        var ai = int.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out var an);
        var bi = int.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out var bn);
        if (ai && bi) return Math.Sign(an.CompareTo(bn));
        // A numeric part ranks below a text part: "1" < "alpha".
        if (ai != bi) return ai ? -1 : 1;
        return Math.Sign(string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True, wenn <paramref name="kandidat"/> gültig und neuer als <paramref name="installiert"/> ist.</summary>
    public static bool IstNeuer(string? kandidat, string? installiert) => Vergleiche(kandidat, installiert) > 0;

    /// <summary>
    /// Schneidet aus einer Produktfassung die gepackte .NET-Version nach <c>+</c> ab.
    /// Ohne <c>+</c> bleibt der (getrimmte) Text unverändert.
    /// </summary>
    public static string? AusProduktfassung(string? produktfassung)
    {
        if (string.IsNullOrWhiteSpace(produktfassung)) return null;
        var trimmed = produktfassung.Trim();
        var plus = trimmed.IndexOf('+');
        if (plus < 0) return trimmed;
        // Trimmed again so a space before "+" does not remain.
        return trimmed[..plus].Trim();
    }

    /// <summary>
    /// Zeigt eine Produktfassung ohne den Teil nach <c>+</c>; die Kanalteile werden durch
    /// Leerzeichen getrennt und beginnen groß. Fehlende Werte bleiben <c>–</c>.
    /// <code>
    /// Anzeige("v1.0.3-alpha.2+1.0.0.2.ci.abc1234") == "v1.0.3 Alpha 2"
    /// Anzeige("v1.0.0-rc")                       == "v1.0.0 Rc"
    /// Anzeige("v1.0.0")                          == "v1.0.0"
    /// Anzeige("")                                == "–"
    /// </code>
    /// </summary>
    public static string Anzeige(string? fassung)
    {
        var produkt = AusProduktfassung(fassung);
        if (produkt == null) return "–";
        var idx = produkt.IndexOf('-');
        if (idx < 0) return produkt;
        var kanal = string.Join(' ', produkt[(idx + 1)..].Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Length == 0 ? t : char.ToUpperInvariant(t[0]) + t[1..]));
        return produkt[..idx] + " " + kanal;
    }

    /// <summary>True, wenn beide gültig und inhaltlich identisch sind (auch bei <c>v1.0.0</c> vs <c>1.0.0</c>).</summary>
    public static bool IstGleich(string? a, string? b) => Vergleiche(a, b) == 0;
}
