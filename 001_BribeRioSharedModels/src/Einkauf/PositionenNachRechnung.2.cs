using System.Text;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Ordnet die Positionen eines Sammelbelegs der Rechnung zu, auf deren Seite
/// ihre Bezeichnung steht.
/// </summary>
public static class PositionenNachRechnung
{
    /// <summary>
    /// Keys shorter than this are not searched, and shortening stops at this length.
    /// </summary>
    private const int MindestLaenge = 8;

    /// <summary>
    /// Rechnungsindex je Position, <c>0</c> fuer die erste Rechnung. Eine
    /// Position, deren Bezeichnung auf keiner Seite steht, zaehlt zur zuletzt
    /// gefundenen Seite.
    /// </summary>
    public static IReadOnlyList<int> Ordne(
        IReadOnlyList<string> bezeichnungen,
        IReadOnlyList<string>? seitenTexte,
        IReadOnlyList<ErkannteRechnung> rechnungen)
    {
        int anzahl = bezeichnungen?.Count ?? 0;
        var ergebnis = new int[anzahl];
        // Without invoices, every position gets index 0.
        if (anzahl == 0 || rechnungen is null || rechnungen.Count == 0)
        {
            return ergebnis;
        }

        var seiten = NormalisiereSeiten(seitenTexte);
        // The cursor only moves forward to pages where a match was found. The search starts at the
        // cursor, so positions keep page order.
        int cursor = 1;
        for (int index = 0; index < anzahl; index++)
        {
            int seite = FindeSeite(bezeichnungen![index], seiten, cursor);
            if (seite > 0)
            {
                cursor = seite;
            }

            ergebnis[index] = RechnungFuerSeite(cursor, rechnungen);
        }

        return ergebnis;
    }

    /// <summary>
    /// Sucht die Bezeichnung ab der gegebenen Seite; passt sie nicht ganz, wird
    /// sie schrittweise bis zur Mindestlaenge gekuerzt.
    /// </summary>
    private static int FindeSeite(string? bezeichnung, IReadOnlyList<string> seiten, int abSeite)
    {
        string schluessel = Normalisiere(bezeichnung);
        // Short or empty descriptions return 0, so the position stays on the current page.
        if (schluessel.Length < MindestLaenge || seiten.Count == 0)
        {
            return 0;
        }

        int schnitt = System.Math.Clamp(abSeite - 1, 0, seiten.Count - 1);
        // The key is shortened by 4 characters each round. For example, a key of 17 characters is
        // tried at 17, 13 and 9.
        for (int laenge = schluessel.Length; laenge >= MindestLaenge; laenge -= 4)
        {
            string anfang = schluessel[..laenge];
            for (int index = schnitt; index < seiten.Count; index++)
            {
                if (seiten[index].Contains(anfang, StringComparison.Ordinal))
                {
                    return index + 1;
                }
            }
        }

        return 0;
    }

    private static int RechnungFuerSeite(int seite, IReadOnlyList<ErkannteRechnung> rechnungen)
    {
        for (int index = 0; index < rechnungen.Count; index++)
        {
            if (seite >= rechnungen[index].SeiteVon && seite <= rechnungen[index].SeiteBis)
            {
                return index;
            }
        }

        // A page outside every range falls back to the first invoice.
        return 0;
    }

    private static IReadOnlyList<string> NormalisiereSeiten(IReadOnlyList<string>? seitenTexte)
    {
        if (seitenTexte is null)
        {
            return Array.Empty<string>();
        }

        var ergebnis = new string[seitenTexte.Count];
        for (int index = 0; index < seitenTexte.Count; index++)
        {
            ergebnis[index] = Normalisiere(seitenTexte[index]);
        }

        return ergebnis;
    }

    /// <summary>
    /// Kleinbuchstaben und Ziffern bleiben; jede Folge anderer Zeichen wird zu
    /// einem einzelnen Leerzeichen.
    /// </summary>
    private static string Normalisiere(string? wert)
    {
        if (string.IsNullOrWhiteSpace(wert))
        {
            return "";
        }

        var ergebnis = new StringBuilder(wert!.Length);
        bool trennend = false;
        foreach (char zeichen in wert)
        {
            if (char.IsLetterOrDigit(zeichen))
            {
                // Leading separators add no space, and runs of separators collapse into one space.
                if (trennend && ergebnis.Length > 0)
                {
                    ergebnis.Append(' ');
                }

                ergebnis.Append(char.ToLowerInvariant(zeichen));
                trennend = false;
            }
            else
            {
                trennend = true;
            }
        }

        return ergebnis.ToString();
    }
}
