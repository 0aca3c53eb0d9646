using System.Text;

namespace BribeRio.SharedModels.Suche;

/// <summary>
/// Baut aus einer Suchanfrage ein Muster über den Suchtext eines Belegs.
///
/// Jeder Suchbegriff wird als Vorausschau übersetzt. Ein Treffer zählt nur in einem
/// Abschnitt, den das Feld der Gruppe erlaubt: der Abschnitt beginnt mit seinem Merker,
/// dahinter darf bis zum Begriff kein weiterer Merker stehen.
/// </summary>
public static class BelegSuchMuster
{
    private static readonly BelegSuchAbschnitt[] Normal =
    [
        BelegSuchAbschnitt.Vorgang, BelegSuchAbschnitt.Artikel, BelegSuchAbschnitt.Texte,
        BelegSuchAbschnitt.Belegart, BelegSuchAbschnitt.Status,
        BelegSuchAbschnitt.Uebrige, BelegSuchAbschnitt.Kunde, BelegSuchAbschnitt.Einkauf,
        BelegSuchAbschnitt.Zahlung, BelegSuchAbschnitt.VerknuepfteRechnungen
    ];
    private static readonly BelegSuchAbschnitt[] Nummern =
    [
        BelegSuchAbschnitt.VorgangNummern, BelegSuchAbschnitt.ArtikelNummern,
        BelegSuchAbschnitt.UebrigeNummern, BelegSuchAbschnitt.KundeNummern,
        BelegSuchAbschnitt.VerknuepfteRechnungenNummern
    ];

    // Beliebiger Text innerhalb desselben Abschnitts: kein Merker dazwischen.
    private static readonly string ImAbschnitt = "[^\uFDD0-\uFDDE]*";

    /// <summary>Eine Alternative, die nie passt — für Begriffe, die keinen Treffer haben können.</summary>
    private static readonly string Nie = "(?=\uFDD0\uFDD0)";

    /// <summary>
    /// Die Vorausschau für alle Gruppen. Die Gruppen und ihre Begriffe (AND) werden
    /// hintereinander angehängt. Hat eine Gruppe eine Nummer, passt sie entweder über die
    /// Nummer oder über alle ihre Begriffe; <paramref name="strengeNummer"/> lässt nur die
    /// Nummer gelten.
    /// </summary>
    public static string? Baue(BelegSuchAnfrage anfrage, BelegSuchSicht? sicht = null, bool strengeNummer = false)
    {
        // A missing or empty query yields null rather than a bare "^", which would match every
        // document.
        if (anfrage == null || anfrage.IstLeer)
            return null;
        sicht ??= BelegSuchSicht.Alles;
        // The ^ anchor tests all lookaheads once at the start, so a match is never retried at
        // later positions.
        var regex = new StringBuilder("^");
        foreach (var gruppe in anfrage.Gruppen)
        {
            var erlaubt = Erlaubte(gruppe, sicht);
            if (gruppe.Nummer != null)
            {
                var nummer = Vorausschau(gruppe.Nummer, erlaubt, sicht);
                if (strengeNummer || !gruppe.Begriffe.Any())
                {
                    regex.Append(nummer);
                    continue;
                }
                // Without strengeNummer the group matches either through its number or through all
                // of its terms.
                regex.Append("(?:").Append(nummer).Append('|');
                foreach (var begriff in gruppe.Begriffe)
                    regex.Append(Vorausschau(begriff, erlaubt, sicht));
                regex.Append(')');
            }
            else
            {
                foreach (var begriff in gruppe.Begriffe)
                    regex.Append(Vorausschau(begriff, erlaubt, sicht));
            }
        }
        return regex.ToString();
    }

    /// <summary>
    /// Das Muster nur aus den Nummern der Gruppen; ohne Nummer in der Anfrage <c>null</c>.
    /// </summary>
    public static string? NurNummer(BelegSuchAnfrage anfrage, BelegSuchSicht? sicht = null)
    {
        if (anfrage == null || !anfrage.HatNummer)
            return null;
        sicht ??= BelegSuchSicht.Alles;
        var regex = new StringBuilder("^");
        foreach (var gruppe in anfrage.Gruppen.Where(g => g.Nummer != null))
            regex.Append(Vorausschau(gruppe.Nummer!, Erlaubte(gruppe!, sicht), sicht));
        return regex.ToString();
    }

    /// <param name="Normal">Begriffsabschnitte, die das Feld erlaubt.</param>
    /// <param name="Nummern">Wie <paramref name="Normal"/>, für Nummernabschnitte.</param>
    /// <param name="Belegart">Ob der Belegart-Abschnitt erlaubt ist.</param>
    /// <param name="Status">Ob der Status-Abschnitt erlaubt ist.</param>
    private sealed record Erlaubnis(
        IReadOnlyList<BelegSuchAbschnitt> Normal,
        IReadOnlyList<BelegSuchAbschnitt> Nummern,
        bool Belegart, bool Status);

    /// <summary>
    /// Die Abschnitte, die das Feld einer Gruppe erlaubt, ohne die in der Sicht gesperrten.
    /// Ein Abschnitt gilt nur, wenn alle seine Felder erlaubt sind; sind es nur einige, wird
    /// die Feldauswahl abgelehnt.
    /// </summary>
    private static Erlaubnis Erlaubte(BelegSuchGruppe gruppe, BelegSuchSicht sicht)
    {
        if (gruppe.FeldFilter == null)
            return new Erlaubnis(
                Normal.Where(a => !sicht.Gesperrt(a)).ToArray(),
                Nummern.Where(a => !sicht.Gesperrt(a)).ToArray(),
                !sicht.Gesperrt(BelegSuchAbschnitt.Belegart), !sicht.Gesperrt(BelegSuchAbschnitt.Status));

        var felder = Enum.GetValues<BelegSuchFeld>();
        var normal = new List<BelegSuchAbschnitt>();
        var nummern = new List<BelegSuchAbschnitt>();
        foreach (var abschnitt in Normal.Concat(Nummern))
        {
            var nummernAbschnitt = Nummern.Contains(abschnitt);
            var mitglieder = felder.Where(f => Mitglied(f, abschnitt, nummernAbschnitt)).ToArray();
            if (mitglieder.Length == 0)
                continue;
            var erlaubt = mitglieder.Count(gruppe.Erlaubt);
            if (erlaubt == 0)
                continue;
            // A section counts only if all of its member fields are selected. A partial selection
            // throws rather than silently widening or narrowing the search.
            if (erlaubt != mitglieder.Length)
                throw new NotSupportedException(
                    $"Die Feldauswahl der Gruppe passt nicht zu den Abschnitten des Suchtexts: {abschnitt}");
            // The blocking check comes after the consistency check, so an inconsistent field
            // selection throws even for a section the view blocks.
            if (sicht.Gesperrt(abschnitt))
                continue;
            (nummernAbschnitt ? nummern : normal).Add(abschnitt);
        }
        // The Belegart and Status translations apply only if those sections survived the field
        // filter and the view.
        return new Erlaubnis(normal, nummern,
            normal.Contains(BelegSuchAbschnitt.Belegart), normal.Contains(BelegSuchAbschnitt.Status));
    }

    private static bool Mitglied(BelegSuchFeld feld, BelegSuchAbschnitt abschnitt, bool nummernAbschnitt)
    {
        // Ein Feld gehört zu einem Abschnitt, wenn es ihm allgemein oder bei Rechnungen zugeordnet ist.
        if (nummernAbschnitt)
            return BelegSuchText.NummernAbschnitt(feld, "RE") == abschnitt
                || BelegSuchText.NummernAbschnitt(feld, null) == abschnitt;
        // A field belongs to a normal section if any of the three general or "RE" mappings lead
        // there. Number sections check two mappings.
        return BelegSuchText.Abschnitt(feld, false, null) == abschnitt
            || BelegSuchText.Abschnitt(feld, true, "RE") == abschnitt
            || BelegSuchText.Abschnitt(feld, false, "RE") == abschnitt;
    }

    private static string Vorausschau(SuchBegriff begriff, Erlaubnis erlaubt, BelegSuchSicht sicht)
    {
        // Ein Begriff, der selbst Merkerzeichen enthält, kann nie treffen.
        if (begriff.Norm.Any(c => c == '\uFDEF' || c is >= '\uFDD0' and <= '\uFDDE'))
            return Nie;
        var alternativen = new List<string>(4);
        // Norm and Nummernform are checked separately. A term can still match through the other
        // form when one of them is empty.
        if (begriff.Norm.Length > 0 && erlaubt.Normal.Count > 0)
            alternativen.Add(Klasse(erlaubt.Normal) + ImAbschnitt + Woertlich(begriff.Norm));
        if (begriff.Nummernform.Length > 0 && erlaubt.Nummern.Count > 0)
            alternativen.Add(Klasse(erlaubt.Nummern) + ImAbschnitt + Woertlich(begriff.Nummernform));
        // Ein Begriff, der im Anzeigetext einer Belegart oder eines Status vorkommt, trifft
        // auch deren gespeicherten Wert.
        if (begriff.Norm.Length > 0)
        {
            if (erlaubt.Belegart)
                Uebersetzungen(alternativen, BelegSuchAbschnitt.Belegart, sicht.Belegarten, begriff.Norm);
            if (erlaubt.Status)
                Uebersetzungen(alternativen, BelegSuchAbschnitt.Status, sicht.Status, begriff.Norm);
        }
        // Without any alternative the lookahead would be empty and always pass, so the term is
        // made unmatchable instead.
        if (alternativen.Count == 0)
            return Nie;
        // Each lookahead starts with .* from the anchor and consumes nothing, so every term scans
        // the whole text independently. Their order does not matter, and together they act as AND.
        return "(?=.*" + (alternativen.Count == 1 ? alternativen[0] : "(?:" + string.Join('|', alternativen) + ")") + ")";
    }

    /// <summary>
    /// Für jede Übersetzung, deren normalisierter Anzeigetext den Begriff enthält, eine
    /// Alternative: Abschnittsmerker, der normalisierte gespeicherte Wert, dann ein Merker.
    /// </summary>
    private static void Uebersetzungen(
        List<string> alternativen, BelegSuchAbschnitt abschnitt,
        IReadOnlyList<BelegSuchUebersetzung> liste, string norm)
    {
        foreach (var uebersetzung in liste)
        {
            // Blank display texts never yield a translation.
            if (string.IsNullOrWhiteSpace(uebersetzung.Anzeige))
                continue;
            var anzeige = SuchNormalisierung.Normalisiere(uebersetzung.Anzeige);
            if (!anzeige.Contains(norm, StringComparison.Ordinal))
                continue;
            var gespeichert = SuchNormalisierung.Normalisiere(uebersetzung.Gespeichert);
            // The section enum's value is its marker character. The trailing lookahead requires
            // the next marker right after the stored value, so the section must hold exactly that
            // value, not merely contain it.
            var alternative = (char)abschnitt + Woertlich(gespeichert) + "(?=[\uFDD0-\uFDDE])";
            // Several display texts can map to the same stored value. Duplicates are added only
            // once.
            if (!alternativen.Contains(alternative))
                alternativen.Add(alternative);
        }
    }

    /// <summary>
    /// Die Merker der Abschnitte als Zeichenklasse; aufeinanderfolgende Merker werden zu
    /// Bereichen zusammengefasst.
    /// </summary>
    private static string Klasse(IReadOnlyList<BelegSuchAbschnitt> abschnitte)
    {
        var zeichen = abschnitte.Select(a => (int)a).Distinct().OrderBy(z => z).ToArray();
        var text = new StringBuilder("[");
        for (var i = 0; i < zeichen.Length;)
        {
            var e = i;
            while (e + 1 < zeichen.Length && zeichen[e + 1] == zeichen[e] + 1)
                e++;
            text.Append((char)zeichen[i]);
            if (e > i + 1)
                text.Append('-').Append((char)zeichen[e]);
            else if (e == i + 1)
                text.Append((char)zeichen[e]);
            i = e + 1;
        }
        return text.Append(']').ToString();
    }

    /// <summary>Der Text als wörtliches Muster: Metazeichen maskiert, alles andere unverändert.</summary>
    public static string Woertlich(string text)
    {
        var s = new StringBuilder(text.Length + 8);
        foreach (var ch in text)
        {
            // Only these metacharacters are escaped. The marker characters were already excluded
            // by the caller.
            if (@"\.[]?*+^$(){}|".IndexOf(ch) >= 0)
                s.Append('\\');
            s.Append(ch);
        }
        return s.ToString();
    }
}
