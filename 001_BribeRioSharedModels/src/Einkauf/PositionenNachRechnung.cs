namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Findet heraus, in welcher der erkannten Rechnungen eines PDF eine Position steht.
/// </summary>
public static class PositionenNachRechnung
{
    /// <summary>Unter acht Zeichen treffen zu viele Stellen ausserhalb der Rechnung.</summary>
    private const int MindestLaenge = 8;

    /// <returns>Je Bezeichnung der Index in <paramref name="rechnungen"/>, 0 wenn keine gefunden wird.</returns>
    /// <remarks>
    /// <paramref name="seitenTexte"/>: Text je PDF-Seite, von Seite eins an. <see cref="ErkannteRechnung.SeiteVon"/>
    /// und <see cref="ErkannteRechnung.SeiteBis"/> zaehlen dieselben Seiten.
    /// Wird eine Bezeichnung nicht gefunden, gilt die Seite der vorigen.
    /// </remarks>
    public static IReadOnlyList<int> Ordne(
        IReadOnlyList<string> bezeichnungen,
        IReadOnlyList<string> seitenTexte,
        IReadOnlyList<ErkannteRechnung> rechnungen)
    {
        // The result always has one entry per label. The value 0 means both "first invoice" and
        // "not found".
        var ergebnis = new int[bezeichnungen?.Count ?? 0];
        if (ergebnis.Length == 0 || rechnungen is null || rechnungen.Count == 0) return ergebnis;

        var seiten = NormalisiereSeiten(seitenTexte);

        // Die Suche je Bezeichnung beginnt ab der Seite der vorigen, da die Positionen in
        // Seitenreihenfolge stehen.
        var abSeite = 1;

        for (var i = 0; i < ergebnis.Length; i++)
        {
            // The search never goes back before the page of the previous hit.
            var seite = FindeSeite(bezeichnungen![i], seiten, abSeite);
            if (seite > 0) abSeite = seite;
            // A label that is not found inherits the last page. Before any hit this is page 1.
            ergebnis[i] = RechnungFuerSeite(abSeite, rechnungen);
        }

        return ergebnis;
    }

    /// <summary>Seite, auf der die Bezeichnung vorkommt; 0 wenn nicht.</summary>
    /// <remarks>
    /// Gesucht wird der Anfang der Bezeichnung, der schrittweise um vier Zeichen gekuerzt wird,
    /// solange er mindestens <see cref="MindestLaenge"/> Zeichen lang ist.
    /// </remarks>
    private static int FindeSeite(string bezeichnung, IReadOnlyList<string> seiten, int abSeite)
    {
        var normalisiert = Normalisiere(bezeichnung);
        if (normalisiert.Length < MindestLaenge || seiten.Count == 0) return 0;

        // Pages are counted from one. The page is turned into a clamped index, so an abSeite past
        // the end still searches the last page.
        var ausWort = Math.Clamp(abSeite - 1, 0, seiten.Count - 1);

        // For example, a 19-character label probes 19, 15 and 11 characters. Each probe scans all
        // remaining pages, so a longer match on a later page beats a shorter one on an earlier
        // page.
        for (var laenge = normalisiert.Length; laenge >= MindestLaenge; laenge -= 4)
        {
            var probe = normalisiert[..laenge];
            for (var s = ausWort; s < seiten.Count; s++)
            {
                // Ordinal comparison is enough because both sides are already normalised.
                if (seiten[s].Contains(probe, StringComparison.Ordinal))
                    return s + 1;
            }
        }

        return 0;
    }

    private static int RechnungFuerSeite(int seite, IReadOnlyList<ErkannteRechnung> rechnungen)
    {
        for (var r = 0; r < rechnungen.Count; r++)
            if (seite >= rechnungen[r].SeiteVon && seite <= rechnungen[r].SeiteBis) return r;
        // A page outside every range falls back to the first invoice.
        return 0;
    }

    private static IReadOnlyList<string> NormalisiereSeiten(IReadOnlyList<string> seitenTexte)
    {
        if (seitenTexte is null) return [];
        var normalisiert = new string[seitenTexte.Count];
        for (var i = 0; i < seitenTexte.Count; i++)
            normalisiert[i] = Normalisiere(seitenTexte[i]);
        return normalisiert;
    }

    /// <summary>
    /// Kleinschreibung, nur Buchstaben, Ziffern und Leerzeichen. Jede Folge anderer Zeichen zwischen
    /// Buchstaben oder Ziffern wird zu einem einzelnen Leerzeichen.
    /// </summary>
    private static string Normalisiere(string? wert)
    {
        if (string.IsNullOrWhiteSpace(wert)) return "";

        var ergebnis = new System.Text.StringBuilder(wert.Length);
        var leerzeichen = false;

        foreach (var c in wert)
        {
            if (char.IsLetterOrDigit(c))
            {
                // Separators add no leading space, and trailing ones are dropped. For example,
                // "A-4 / Box" becomes "a 4 box".
                if (leerzeichen && ergebnis.Length > 0) ergebnis.Append(' ');
                ergebnis.Append(char.ToLowerInvariant(c));
                leerzeichen = false;
            }
            else
                leerzeichen = true;
        }

        return ergebnis.ToString();
    }
}
