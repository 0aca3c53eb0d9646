using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BribeRio.SharedModels.Ai;
using BribeRio.SharedModels.DealScore;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Positionsabgleich Lieferschein ↔ Rechnung: Paar-Punktefunktion plus gewichteter,
/// reihenfolgetreuer Zeilenabgleich auf Basis von <see cref="PositionsZeile"/>.
///
/// Reine Berechnung ohne DB- oder UI-Zugriff. Textzeilen ohne Artikelnummer zaehlen
/// nicht als Beweiszeilen; gleiche Textzeilen werden nur mit minimalem Gewicht gepaart.
/// </summary>
public static class PositionsAbgleich
{
    /// <summary>Abbruchgrund, wenn eine Seite keine Beweiszeilen enthaelt.</summary>
    public const string AbbruchGrundKeineBeweiszeilen = "keine Beweiszeilen";

    /// <summary>Abbruchgrund, wenn zu viele Positionen abgeglichen werden sollen.</summary>
    public const string AbbruchGrundZuVielePositionen = "zu viele Positionen";

    // Minimale Punktzahl fuer gleiche Textzeilen.
    private const double TextzeilenEpsilon = 0.001;

    // Gewichte der Merkmale in der Paar-Punktzahl.
    private const double GewichtArtikelNr = 0.45;
    /// <summary>
    /// The three weights sum to 1.0, but only the weights of features present on both lines enter
    /// the divisor in PaarPunktzahl.
    /// </summary>
    private const double GewichtBezeichnung = 0.4;
    private const double GewichtMenge = 0.15;

    // Kurze Artikelnummern werden bei Gleichheit geringer gewertet.
    private const int StarkeArtikelNrLaenge = 3;
    private const double KurzeArtikelNrGewicht = 0.75;

    /// <summary>
    /// Gleicht die Positionen von Lieferschein und Rechnung reihenfolgetreu ab; jede Zeile wird hoechstens einmal gepaart (siehe <see cref="PaarPunktzahl"/>).
    /// </summary>
    public static PositionsAbgleichErgebnis Vergleiche(
        IReadOnlyList<PositionsZeile> lieferschein,
        IReadOnlyList<PositionsZeile> rechnung,
        PositionsAbgleichOptionen? optionen = null)
    {
        PositionsAbgleichOptionen opt = optionen ?? new();
        IReadOnlyList<PositionsZeile> ls = lieferschein ?? Array.Empty<PositionsZeile>();
        IReadOnlyList<PositionsZeile> re = rechnung ?? Array.Empty<PositionsZeile>();

        int lsAnzahl = ls.Count;
        int reAnzahl = re.Count;

        // Zeilen einmal klassifizieren
        bool[] lsText = new bool[lsAnzahl];
        for (int i = 0; i < lsAnzahl; i++)
            lsText[i] = IstTextzeile(ls[i]);
        bool[] reText = new bool[reAnzahl];
        for (int j = 0; j < reAnzahl; j++)
            reText[j] = IstTextzeile(re[j]);

        int lsBeweisZeile = lsText.Count(t => !t);
        int reBeweisZeile = reText.Count(t => !t);

        // Both counts must be positive from here on, so the anteil division below never divides by
        // zero.
        if (lsBeweisZeile == 0 || reBeweisZeile == 0)
            return new PositionsAbgleichErgebnis(
                null,
                Array.Empty<PositionsPaar>(),
                Enumerable.Range(0, lsAnzahl).ToArray(),
                Enumerable.Range(0, reAnzahl).ToArray(),
                lsBeweisZeile,
                reBeweisZeile,
                0,
                0,
                AbbruchGrundKeineBeweiszeilen);

        // The long cast keeps the product of two large counts from overflowing int before it is
        // compared with the limit.
        if ((long)lsAnzahl * reAnzahl > opt.MaxMatrixFelder)
            return new PositionsAbgleichErgebnis(
                null,
                Array.Empty<PositionsPaar>(),
                Enumerable.Range(0, lsAnzahl).ToArray(),
                Enumerable.Range(0, reAnzahl).ToArray(),
                lsBeweisZeile,
                reBeweisZeile,
                0,
                0,
                AbbruchGrundZuVielePositionen);

        // Punktematrix (n x m) plus Kennzeichen, welche Zellen nur ueber gleiche
        // Textzeilen zustande gekommen sind.
        double[,] punkte = new double[lsAnzahl, reAnzahl];
        bool[,] gueltig = new bool[lsAnzahl, reAnzahl];
        bool[,] textZeile = new bool[lsAnzahl, reAnzahl];
        for (int i = 0; i < lsAnzahl; i++)
        for (int j = 0; j < reAnzahl; j++)
        {
            // Text lines are never scored by PaarPunktzahl. A text line paired with an evidence
            // line stays invalid, and only two identical non-empty normalised text lines become a
            // valid cell.
            if (lsText[i] || reText[j])
            {
                if (lsText[i] && reText[j])
                {
                    string a = NormalisiereBezeichnung(ls[i].Bezeichnung);
                    string b = NormalisiereBezeichnung(re[j].Bezeichnung);
                    if (a.Length > 0 && a == b)
                    {
                        // Gleiche Textzeilen duerfen gepaart werden, tragen aber kaum zur Summe bei.
                        punkte[i, j] = TextzeilenEpsilon;
                        gueltig[i, j] = true;
                        textZeile[i, j] = true;
                    }
                }
                continue;
            }
            double s = PaarPunktzahl(ls[i], re[j]);
            if (s >= opt.PaarSchwelle)
            {
                punkte[i, j] = s;
                gueltig[i, j] = true;
            }
        }

        // Gewichteter Zeilenabgleich: W[i,j] = max(W[i-1,j], W[i,j-1], W[i-1,j-1] + punkte[i,j])
        double[,] w = new double[lsAnzahl + 1, reAnzahl + 1];
        // w and ablauf carry an extra zero row and column, so cell (i, j) here refers to
        // punkte[i-1, j-1].
        byte[,] ablauf = new byte[lsAnzahl + 1, reAnzahl + 1];
        for (int i = 1; i <= lsAnzahl; i++)
        for (int j = 1; j <= reAnzahl; j++)
        {
            double wert = w[i - 1, j];
            // Rule 1 (skip a delivery line) is the default and wins ties. Rule 2 replaces it only
            // if strictly larger, and rule 3 only if strictly larger and the cell is valid, so
            // equal totals never create an extra pair.
            byte rgl = 1;
            if (w[i, j - 1] > wert) { wert = w[i, j - 1]; rgl = 2; }
            // Without this check an invalid cell with 0 points could still be taken diagonally if
            // it tied upward, and would produce a pair with no score.
            if (gueltig[i - 1, j - 1])
            {
                double punkt = w[i - 1, j - 1] + punkte[i - 1, j - 1];
                if (punkt > wert) { wert = punkt; rgl = 3; }
            }
            w[i, j] = wert;
            ablauf[i, j] = rgl;
        }

        // Rueckverfolgung: Regel 3 bildet ein Paar.
        List<PositionsPaar> rohpaare = new();
        int li = lsAnzahl;
        int ri = reAnzahl;
        // The loop stops at the first row or column. Border cells keep rule 0, which would
        // otherwise fall through to li--.
        while (li > 0 && ri > 0)
        {
            byte rgl = ablauf[li, ri];
            if (rgl == 2)
            {
                ri--;
                continue;
            }
            if (rgl == 3)
            {
                rohpaare.Add(new PositionsPaar(li - 1, ri - 1, punkte[li - 1, ri - 1], textZeile[li - 1, ri - 1]));
                li--;
                ri--;
                continue;
            }
            li--;
        }
        // Pairs are collected back to front, and reversing restores ascending order on both sides.
        rohpaare.Reverse();

        // Textzeilen-Paare bleiben in der Paarliste, zaehlen aber nicht fuer Anteil und Punktzahl.
        List<PositionsPaar> paare = rohpaare.Where(p => !p.IstTextzeile).ToList();

        int zusatz0 = rohpaare.Count - paare.Count;
        int belege = Math.Min(
            lsText.Count(t => t),
            reText.Count(t => t));
        // Text-line pairs are included here, so matched text lines do not appear as unpaired even
        // though they do not count toward the share.
        HashSet<int> lsGepaart = rohpaare.Select(p => p.NoteIndex).ToHashSet();
        HashSet<int> reGepaart = rohpaare.Select(p => p.RechnungIndex).ToHashSet();

        // Example: 8 evidence lines on the delivery note with 6 paired gives 0.75. Multiplied by
        // an average pair score of 0.9, this gives 0.675 before the deduction.
        double anteil = (double)paare.Count / lsBeweisZeile;
        double punktanteil = paare.Count == 0
            ? 0.0
            : paare.Sum(p => p.Punktzahl) / paare.Count;
        // Evidence invoice lines without a counterpart. The first FreieZusatzzeilen of them are
        // free, and each further line costs ZusatzzeilenAbzug, up to ZusatzzeilenAbzugMax.
        int aufbau = reBeweisZeile - paare.Count;
        double zusatzzeichnung = Math.Min(
            opt.ZusatzzeilenAbzugMax,
            opt.ZusatzzeilenAbzug * Math.Max(0, aufbau - opt.FreieZusatzzeilen));

        return new PositionsAbgleichErgebnis(
            Math.Clamp(anteil * punktanteil - zusatzzeichnung, 0.0, 1.0),
            rohpaare,
            Enumerable.Range(0, lsAnzahl).Where(i => !lsGepaart.Contains(i)).ToArray(),
            Enumerable.Range(0, reAnzahl).Where(j => !reGepaart.Contains(j)).ToArray(),
            lsBeweisZeile,
            reBeweisZeile,
            zusatz0,
            belege,
            null);
    }

    /// <summary>Punktefunktion zweier Positionszeilen, 0 bis 1.
    /// <para>
    /// Artikelnummer (nur wenn beide vorhanden): gleich 1.0 (ab 3 Zeichen, sonst 0.75), ungleich 0.
    /// Bezeichnung (nur wenn beide vorhanden): Minimum der Aehnlichkeit in beiden Richtungen.
    /// Menge (nur wenn eine ungleich 0): innerhalb kleiner Rundungstoleranz 1.0, sonst relativ abnehmend.
    /// </para>
    /// Ergebnis ist der gewichtete Mittelwert der vorhandenen Merkmale (0.45 Artikelnummer,
    /// 0.40 Bezeichnung, 0.15 Menge); ohne vergleichbares Merkmal 0.</summary>
    public static double PaarPunktzahl(PositionsZeile a, PositionsZeile b)
    {
        double summe = 0, gewicht = 0;

        string ref1 = CatalogReferenceIndex.Normalize(a.ArtikelNr);
        string ref2 = CatalogReferenceIndex.Normalize(b.ArtikelNr);
        if (ref1.Length > 0 && ref2.Length > 0)
        {
            // Equal article numbers shorter than 3 characters, for example "12", score only 0.75,
            // because short numbers match by chance more easily.
            double refPunkte = ref1 != ref2 ? 0d : ref1.Length >= StarkeArtikelNrLaenge ? 1d : KurzeArtikelNrGewicht;
            summe += GewichtArtikelNr * refPunkte;
            gewicht += GewichtArtikelNr;
        }

        string bez1 = NormalisiereBezeichnung(a.Bezeichnung);
        string bez2 = NormalisiereBezeichnung(b.Bezeichnung);
        if (bez1.Length > 0 && bez2.Length > 0)
        {
            // Taking the minimum of both directions makes the score symmetric, so swapping a and b
            // gives the same value.
            double bezPunkte = Math.Min(
                CustomerNameSimilarity.Score(bez1, bez2),
                CustomerNameSimilarity.Score(bez2, bez1));
            summe += GewichtBezeichnung * bezPunkte;
            gewicht += GewichtBezeichnung;
        }

        decimal mengenSkala = Math.Max(Math.Abs(a.Menge), Math.Abs(b.Menge));
        // When both quantities are 0, the quantity feature is left out entirely rather than
        // counted as an equal match.
        if (mengenSkala > 0m)
        {
            // Kleine Rundungsdifferenzen gelten als gleiche Menge.
            decimal toleranz = Math.Max(0.01m, mengenSkala * 0.005m);
            decimal mengenDifferenz = Math.Abs(a.Menge - b.Menge);
            double mengenPunkte = (double)(mengenDifferenz <= toleranz
                ? 1d
                : Math.Clamp(1d - (double)(mengenDifferenz / mengenSkala), 0d, 1d));
            summe += GewichtMenge * mengenPunkte;
            gewicht += GewichtMenge;
        }

        // Example: no article numbers, description 0.6, quantity 1.0 gives (0.4*0.6 + 0.15*1.0) /
        // 0.55 ≈ 0.709.
        return gewicht > 0d ? summe / gewicht : 0d;
    }

    /// <summary>Ist die Zeile eine reine Textzeile ohne Artikelnummer (leer, Marker oder nur Zahlen)?</summary>
    public static bool IstTextzeile(PositionsZeile z)
    {
        // Any article number makes the line an evidence line, whatever its description says.
        if (CatalogReferenceIndex.Normalize(z.ArtikelNr).Length > 0) return false;
        string bez = (z.Bezeichnung ?? "").Trim();
        if (bez.Length == 0) return true;
        // Marker in der Form __TEXT__ sind keine Beweiszeilen.
        if (bez.Length >= 5 && bez.StartsWith("__", StringComparison.Ordinal) && bez.EndsWith("__", StringComparison.Ordinal))
            return true;
        string n = NormalisiereBezeichnung(z.Bezeichnung);
        if (n.Length == 0) return true;
        // Zeilen, die nur aus Zahlen bestehen, gelten als Textzeilen.
        return n.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(t => t.All(char.IsDigit));
    }

    /// <summary>Normalisiert eine Bezeichnung fuer den Zeilenabgleich: trim, Umlaute/ß ausgeschrieben (ä→ae),
    /// Diakritika entfernt, Kleinschreibung, Nicht-Alphanumerisches zu Leerzeichen, Leerzeichen zusammengefasst.</summary>
    public static string NormalisiereBezeichnung(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Umlauts are spelled out before FormD decomposition. Otherwise the mark-stripping step
        // below would turn ä into a instead of ae. OrdinalIgnoreCase makes Ä map to ae as well.
        string t = s!.Replace("•", " ", StringComparison.Ordinal)
            .Trim().Replace("ä", "ae", StringComparison.OrdinalIgnoreCase)
            .Replace("ö", "oe", StringComparison.OrdinalIgnoreCase)
            .Replace("ü", "ue", StringComparison.OrdinalIgnoreCase)
            .Replace("ß", "ss", StringComparison.OrdinalIgnoreCase)
            .Normalize(NormalizationForm.FormD);
        StringBuilder sb = new(t.Length);
        foreach (char c in t)
        {
            // After FormD, accents are separate combining characters, so dropping them leaves the
            // base letter, for example é becomes e.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        // Splitting and joining collapses runs of spaces left by replaced punctuation into single
        // spaces and removes leading and trailing ones.
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}
