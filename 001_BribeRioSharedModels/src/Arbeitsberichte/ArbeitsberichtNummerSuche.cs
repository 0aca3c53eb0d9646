// Baut aus einer eingegebenen Arbeitsberichtsnummer die Suchwerte, die der Aufrufer
// an die bestehende Exaktsuche reicht.
namespace BribeRio.SharedModels.Arbeitsberichte;

public static class ArbeitsberichtNummerSuche
{
    // Liefert die Eingabe in Großbuchstaben und, bei reinen Ziffern, zusätzlich
    // "MB" + Zahl ohne führende Nullen; doppelte Kandidaten entfallen.
    public static IReadOnlyList<string> Kandidaten(string? eingabe)
    {
        string z = (eingabe ?? string.Empty).Trim();
        // Null or blank input gives an empty list.
        if (z.Length == 0) return Array.Empty<string>();

        List<string> ergebnis = new();
        void Hinzufuegen(string kandidat)
        {
            if (!string.IsNullOrEmpty(kandidat) && !ergebnis.Contains(kandidat))
                ergebnis.Add(kandidat);
        }

        // Invariant culture keeps the result independent of the current culture.
        string grossgeschrieben = z.ToUpperInvariant();
        Hinzufuegen(grossgeschrieben);
        if (grossgeschrieben.All(char.IsDigit))
        {
            // Example: "00123" gives "00123" and "MB123"; "000" gives "000" and "MB0".
            string zahl = grossgeschrieben.TrimStart('0');
            if (zahl.Length == 0) zahl = "0";
            Hinzufuegen("MB" + zahl);
        }
        return ergebnis;
    }
}
