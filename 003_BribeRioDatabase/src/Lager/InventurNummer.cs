using System.Globalization;
using System.Text.RegularExpressions;

namespace BribeRio.Database.Lager;

/// <summary>
/// Inventurnummern der Form INV-{Jahr}-{laufende Nummer}, z. B. INV-2025-0007. Die Repositories
/// suchen die Nummern eines Jahres über das Muster %-{Jahr:D4}-%.
/// </summary>
public static class InventurNummer
{
    /// <summary>Die auf die höchste vergebene laufende Nummer des Jahres folgende Nummer; fremde
    /// oder unlesbare Nummern zählen nicht.</summary>
    public static string Naechste(IEnumerable<string> vergeben, int jahr)
    {
        var muster = new Regex("-" + jahr.ToString("D4", CultureInfo.InvariantCulture) + @"-(\d+)$");
        int hoechste = 0;
        foreach (var nummer in vergeben ?? Enumerable.Empty<string>())
        {
            var m = muster.Match(nummer ?? "");
            if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int lfd)
                && lfd > hoechste)
                hoechste = lfd;
        }
        return string.Create(CultureInfo.InvariantCulture, $"INV-{jahr:D4}-{hoechste + 1:D4}");
    }
}
