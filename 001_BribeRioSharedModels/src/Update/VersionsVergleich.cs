using System.Globalization;

namespace BribeRio.SharedModels.Update;

/// <summary>
/// Kleiner Helfer rund um Versionsnummern: lesen und vergleichen, ohne Abhängigkeiten.
/// </summary>
public static class VersionsVergleich
{
    /// <summary>
    /// Liest einen Text wie <c>"v1.4.0"</c> oder <c>"2.1.3.4\n"</c>. Ein führendes
    /// "v" ist erlaubt; bei Unsinn wird <c>null</c> zurückgegeben — dann gibt es einfach
    /// nichts zu vergleichen und alles geht beim Alten weiter.
    /// </summary>
    public static Version? Lies(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var sauber = text.Trim();
        // Only one leading "v" or "V" is removed, so "vv1.0" fails to parse below.
        if (sauber.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            sauber = sauber[1..];

        // Manche Menschen schreiben "1.4.0-beta" oder so; .NET mag hakige Suffixe
        // im Version-Parser nicht, also einfach alles ab dem ersten Trennzeichen
        // wegschneiden, das kein Punkt ist.
        var trenner = sauber.IndexOfAny(new[] { '-', '+', ' ' });
        // Everything from the first '-', '+' or space is dropped, so "1.4.0-beta" compares equal
        // to "1.4.0".
        if (trenner >= 0)
            sauber = sauber[..trenner];

        var teile = sauber.Split('.');
        if (teile.Length is < 1 or > 4)
            return null;

        // Immer vier Teile; fehlende bleiben 0.
        var werte = new int[4];
        for (var i = 0; i < teile.Length; i++)
        {
            // NumberStyles.None rejects signs, whitespace and empty parts, so "1..2" and "1.-2"
            // both give null.
            if (!int.TryParse(teile[i], NumberStyles.None, CultureInfo.InvariantCulture, out werte[i]))
                return null;
        }

        return new Version(werte[0], werte[1], werte[2], werte[3]);
    }

    /// <summary>
    /// <c>-1</c>, wenn <paramref name="a"/> vor <paramref name="b"/> kommt (also
    /// noch nicht installiert ist), <c>0</c> bei Gleichstand, <c>1</c> wenn
    /// <paramref name="a"/> der vermeintlich neuere Stand ist.
    /// <c>null</c>, wenn mindestens einer der beiden Texte keine Versionsnummer
    /// hergibt — dann soll der Aufrufer das als "nicht vergleichbar, nicht anfassen"
    /// behandeln.
    /// </summary>
    public static int? Vergleiche(string? a, string? b)
    {
        var va = Lies(a);
        var vb = Lies(b);
        if (va is null || vb is null)
            return null;

        // Version.CompareTo only promises a sign; Math.Sign pins the result to -1, 0 or 1.
        return Math.Sign(va.CompareTo(vb));
    }

    /// <summary>
    /// <c>true</c>, wenn <paramref name="kandidat"/> echt neuer ist als
    /// <paramref name="installiert"/>. Bei Unlesbarem oder Gleichstand <c>false</c>
    /// — im Zweifel nichts anfassen.
    /// </summary>
    public static bool IstNeuer(string? kandidat, string? installiert)
    {
        var v = Vergleiche(kandidat, installiert);
        return v is > 0;
    }

    /// <summary>true bei lesbarem Gleichstand. Unlesbar -> false.</summary>
    public static bool IstGleich(string? a, string? b)
    {
        var v = Vergleiche(a, b);
        return v is 0;
    }
}
