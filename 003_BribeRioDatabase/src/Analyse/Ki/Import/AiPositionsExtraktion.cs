/*
 * Turns the raw cells of one sheet into classified import rows on the session, with no database
 * access. Extrahiere finds a header row and lays the user's confirmed column assignments over the
 * fresh column detection. It then classifies every following row with KlassifiziereZeile and
 * builds position rows through BauePosition. Wert reads a field's cell through the column list,
 * and Zahl parses numbers in German or English notation. Finally it adds warnings for a missing
 * header, no positions, or missing quantities and prices, and marks the session as analysed.
 */
using System.Globalization;
using System.Text.Json;

namespace BribeRio.Database.Analyse.Ki.Import;

/// <summary>
/// Erzeugt Erkennung (Spaltenzuordnung) und Position-Extraktion behaltlos aus der
/// gelesenen Datei. Beides ist deterministisch und schreibt ausschließlich auf der Sitzung —
/// keine Datenbank, kein Produkt-Matching (das passiert erst in der Analyse).
/// </summary>
public static class AiPositionsExtraktion
{
    /// <summary>
    /// Marker words for total, tax and net/gross rows; they are compared with the normalised first
    /// word of a description and with a normalised article number.
    /// </summary>
    private static readonly string[] SummenWoerter = new[]
    {
        "summe", "gesamt", "gesamtsumme", "zwischensumme", "total", "netto", "brutto",
        "mwst", "ust", "umsatzsteuer", "gesamtbetrag", "endbetrag"
    };

    /// <summary>
    /// Erkennt Kopfzeile + Spalten und schreibt <see cref="AiImportZeile"/>s auf die Sitzung.
    /// Bereits vom Benutzer bestätigte
    /// Spalten (<see cref="AiSpaltenZuordnung.VomBenutzerFestgelegt"/>) werden über die
    /// Neuerkennung gelegt. Meldet fehlende Kopfzeile / fehlende Positionen als Warnung.
    /// </summary>
    public static void Extrahiere(AiDateiImportSitzung sitzung, AiRohBlatt blatt)
    {
        sitzung.Zeilen.Clear();
        // Only the warning codes this method produces are removed, so a rerun replaces them while
        // all other warnings stay.
        sitzung.Warnungen.RemoveAll(w =>
            w.Code.StartsWith("zeile_", StringComparison.Ordinal) ||
            w.Code == "keine_positionen" || w.Code == "keine_kopfzeile" ||
            w.Code == "mengen_fehlen" || w.Code == "preise_fehlen");

        // Kopfzeile des Blatts suchen (innerhalb der ersten 10 Zeilen).
        var kopfIdx = -1;
        // Only the first ten rows are searched, and the first row that looks like a header is
        // used.
        for (var i = 0; i < Math.Min(blatt.Zeilen.Count, 10); i++)
        {
            if (AiSpaltenErkennung.SiehtAusWieKopfzeile(blatt.Zeilen[i])) { kopfIdx = i; break; }
        }

        // Vom Benutzer bestätigte Zuordnungen merken.
        var manuell = sitzung.Spalten.Where(s => s.VomBenutzerFestgelegt).ToList();

        if (kopfIdx >= 0)
        {
            var erkannt = AiSpaltenErkennung.Erkenne(blatt.Zeilen[kopfIdx]);
            foreach (var m in manuell)
            {
                // Matched by column index; a user assignment whose index the new detection lacks
                // is lost when Spalten is replaced below.
                var ziel = erkannt.FirstOrDefault(e => e.SpaltenIndex == m.SpaltenIndex);
                if (ziel is not null)
                {
                    ziel.Feld = m.Feld;
                    ziel.Vertrauen = AiVertrauen.Hoch;
                    ziel.VomBenutzerFestgelegt = true;
                    // A user-set column counts as certain, so its alternatives are dropped.
                    ziel.Alternativen = Array.Empty<AiImportFeld>();
                }
            }
            sitzung.Spalten.Clear();
            sitzung.Spalten.AddRange(erkannt);
        }
        else
        {
            sitzung.Warnungen.Add(new AiImportWarnung
            {
                Code = "keine_kopfzeile",
                Text = "Es wurde keine Kopfzeile mit bekannten Spaltennamen erkannt. Bitte Spalten manuell zuordnen."
            });
            // Notfall: ohne vorhandene Spalten Platzhalter-Spalten ohne Feldzuordnung anlegen.
            if (sitzung.Spalten.Count == 0 && blatt.Zeilen.Count > 0)
            {
                // The width comes from the first row only; columns that already exist, such as
                // earlier manual assignments, are kept as they are.
                for (var i = 0; i < blatt.Zeilen[0].Length; i++)
                    sitzung.Spalten.Add(new AiSpaltenZuordnung
                    {
                        SpaltenIndex = i,
                        SpaltenName = $"Spalte {i + 1}"
                    });
            }
        }

        // Daten-Zeilen nach der Kopfzeile klassifizieren.
        var spalten = sitzung.Spalten;
        // Without a header, classification starts at the top row.
        for (var i = (kopfIdx >= 0 ? kopfIdx + 1 : 0); i < blatt.Zeilen.Count; i++)
        {
            var zellen = blatt.Zeilen[i];
            // Example: the row at index 4 is reported as source row 5.
            var nr = i + 1; // Quellzeilen-Nr. (1-basiert)
            var typ = KlassifiziereZeile(zellen, spalten);
            switch (typ)
            {
                case AiImportZeilenTyp.Position:
                    sitzung.Zeilen.Add(BauePosition(nr, blatt.Name, zellen, spalten));
                    break;
                case AiImportZeilenTyp.Leer:
                    break; // leere Zeilen werden nicht behalten
                default:
                    // Header, total and subheading rows are kept with only their first text, so
                    // they appear in the row list without values.
                    sitzung.Zeilen.Add(new AiImportZeile
                    {
                        QuellZeilenNr = nr,
                        BlattName = blatt.Name,
                        Typ = typ,
                        Bezeichnung = ErsterText(zellen)
                    });
                    break;
            }
        }

        // Ergebnis-Hinweise.
        var positionen = sitzung.Zeilen.Count(z => z.Typ == AiImportZeilenTyp.Position);
        if (positionen == 0)
        {
            sitzung.Warnungen.Add(new AiImportWarnung
            {
                Code = "keine_positionen",
                Text = blatt.Zeilen.Count == 0
                    ? "Das Tabellenblatt ist leer."
                    : "Es wurden keine Positionszeilen erkannt (nur Kopf-, Leer- oder Summenzeilen)."
            });
        }

        var mengenFehlen = sitzung.Zeilen.Count(z => z.Typ == AiImportZeilenTyp.Position && z.Menge is null);
        var preiseFehlen = sitzung.Zeilen.Count(z => z.Typ == AiImportZeilenTyp.Position
            && z.PreisNetto is null && z.PreisBrutto is null);
        // Quantity and price warnings are raised only when positions exist, so an empty sheet gets
        // just the no-positions warning.
        if (mengenFehlen > 0 && positionen > 0)
        {
            sitzung.Warnungen.Add(new AiImportWarnung
            {
                Code = "mengen_fehlen",
                Text = $"Für {mengenFehlen} Position(en) fehlt die Menge."
            });
        }
        if (preiseFehlen > 0 && positionen > 0)
        {
            sitzung.Warnungen.Add(new AiImportWarnung
            {
                Code = "preise_fehlen",
                Text = $"Für {preiseFehlen} Position(en) fehlt der Einzelpreis."
            });
        }

        // The status is set even when warnings were added.
        sitzung.Status = AiImportStatus.Analysiert;
    }

    /// <summary>
    /// Zeilen-Klassifikation. Reihenfolge: Leer → Kopfzeile (Text+kein-Wert) → Summen/Rabatt
    /// (Summen-Marker in der Bezeichnung ohne Zahlenwert) → Zwischenüberschrift (nur ein Text,
    /// keine Zahl, kein Artikelkennzeichen) → Position.
    /// </summary>
    internal static AiImportZeilenTyp KlassifiziereZeile(
        string[] zellen, IReadOnlyList<AiSpaltenZuordnung> spalten)
    {
        if (zellen.All(string.IsNullOrWhiteSpace))
        {
            return AiImportZeilenTyp.Leer;
        }
        // A header repeated inside the data is tagged as a header, not as a position.
        if (AiSpaltenErkennung.SiehtAusWieKopfzeile(zellen))
        {
            return AiImportZeilenTyp.Kopfzeile;
        }

        // Without a description column, the first non-blank cell stands in.
        var bez = Wert(zellen, spalten, AiImportFeld.Bezeichnung)
                  ?? ErsterText(zellen);
        var mengeText = Wert(zellen, spalten, AiImportFeld.Menge);
        var artNr = Wert(zellen, spalten, AiImportFeld.ArtikelNr);

        var hatMenge = Zahl(mengeText) is not null;
        // An article number that is itself a marker word does not count as an identifier; any
        // non-blank EAN does.
        var hatArtikelkennzeichen = !string.IsNullOrWhiteSpace(artNr) &&
            !SummenWoerter.Contains(AiSpaltenErkennung.Normalisiere(artNr));
        hatArtikelkennzeichen |= !string.IsNullOrWhiteSpace(Wert(zellen, spalten, AiImportFeld.Ean));

        // Summen-/Rabatt-Zeile: die Bezeichnung IST ein Summenwort, keine eigene Zahl/Artikel.
        var normBez = AiSpaltenErkennung.Normalisiere(bez);
        var ersteWortart = (normBez.Split(' ').FirstOrDefault() ?? "");
        // Example: a description that normalises to "summe netto", with no quantity and no
        // identifier, has first word "summe" and becomes a total row; the same text with quantity
        // 2 stays a position.
        if (!hatArtikelkennzeichen && !hatMenge && SummenWoerter.Contains(ersteWortart))
        {
            return AiImportZeilenTyp.Summe;
        }

        // Zwischenüberschrift: nur ein gefüllter Zellenwert, kein anderer Inhalt.
        var nichtLeere = zellen.Count(z => !string.IsNullOrWhiteSpace(z));
        var hatIrgendeineZahl = zellen.Any(z => Zahl(z) is not null);
        // Example: a row whose only filled cell is "Elektro" becomes a subheading; "Elektro" plus
        // any numeric cell becomes a position.
        if (nichtLeere == 1 && !hatIrgendeineZahl && !hatArtikelkennzeichen)
        {
            return AiImportZeilenTyp.Zwischenueberschrift;
        }

        // Every row left over, including rows with text but no quantity or price, is a position.
        return AiImportZeilenTyp.Position;
    }

    private static AiImportZeile BauePosition(int quellNr, string blattName,
        string[] zellen, IReadOnlyList<AiSpaltenZuordnung> spalten)
    {
        // Raw copy of the row keyed by column name, or "Spalte n" for unnamed columns; blank cells
        // and columns past the row's end are left out, and a repeated name keeps the later cell.
        var roh = new Dictionary<string, string>();
        foreach (var s in spalten)
        {
            var zelle = s.SpaltenIndex < zellen.Length ? zellen[s.SpaltenIndex] : "";
            if (!string.IsNullOrWhiteSpace(zelle))
                roh[s.SpaltenName.Length > 0 ? s.SpaltenName : $"Spalte {s.SpaltenIndex + 1}"] = zelle;
        }

        return new AiImportZeile
        {
            QuellZeilenNr = quellNr,
            BlattName = blattName,
            Typ = AiImportZeilenTyp.Position,
            PositionsNr = Wert(zellen, spalten, AiImportFeld.PositionsNr),
            ArtikelNr = Wert(zellen, spalten, AiImportFeld.ArtikelNr),
            Ean = Wert(zellen, spalten, AiImportFeld.Ean),
            LieferantenArtikelNr = Wert(zellen, spalten, AiImportFeld.LieferantenArtikelNr),
            Bezeichnung = Wert(zellen, spalten, AiImportFeld.Bezeichnung)
                          ?? ErsterText(zellen)
                          ?? ""
                          ,
            Menge = Zahl(Wert(zellen, spalten, AiImportFeld.Menge)),
            Einheit = Wert(zellen, spalten, AiImportFeld.Einheit),
            PreisNetto = Zahl(Wert(zellen, spalten, AiImportFeld.EinzelpreisNetto)),
            PreisBrutto = Zahl(Wert(zellen, spalten, AiImportFeld.EinzelpreisBrutto)),
            Einkaufspreis = Zahl(Wert(zellen, spalten, AiImportFeld.Einkaufspreis)),
            RabattProzent = Zahl(Wert(zellen, spalten, AiImportFeld.RabattProzent)),
            UstProzent = Zahl(Wert(zellen, spalten, AiImportFeld.UstProzent)),
            Gesamtpreis = Zahl(Wert(zellen, spalten, AiImportFeld.Gesamtpreis)),
            Waehrung = Wert(zellen, spalten, AiImportFeld.Waehrung),
            RohdatenJson = JsonSerializer.Serialize(roh)
        };
    }

    private static string? Wert(string[] zellen, IReadOnlyList<AiSpaltenZuordnung> spalten, AiImportFeld feld)
    {
        // The first column mapped to the field wins; the result is null when the field is
        // unmapped, the column lies past the row's end, or the cell is blank.
        var s = spalten.FirstOrDefault(x => x.Feld == feld);
        if (s is null || s.SpaltenIndex >= zellen.Length) return null;
        var wert = zellen[s.SpaltenIndex]?.Trim();
        return string.IsNullOrWhiteSpace(wert) ? null : wert;
    }

    private static string ErsterText(string[] zellen) =>
        zellen.FirstOrDefault(z => !string.IsNullOrWhiteSpace(z))?.Trim() ?? "";

    /// <summary>
    /// Parst einen Zahlentext — unterstützt deutsches und englisches Format, mit und ohne Tausendertrennzeichen.
    /// Die Heuristik entscheidet pro Eintrag: wenn sowohl Komma als auch Punkt auftreten, ist das LETZTE
    /// Vorkommen der Dezimaltrenner; wenn nur eins auftritt, ist es der Dezimaltrenner (es sei denn, es
    /// tritt mehrfach auf — dann ist es der Tausendertrenner).
    /// </summary>
    public static decimal? Zahl(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Currency and percent signs are stripped, so "19 %" gives 19 and "12,50 €" gives 12.50;
        // non-breaking spaces become ordinary spaces.
        var s = text.Trim().Replace("€", "").Replace("EUR", "", StringComparison.OrdinalIgnoreCase)
            .Replace("%", "").Replace('\u00A0', ' ').Trim();
        if (s.Length == 0) return null;

        // Only a leading minus makes the value negative; the signs are then removed.
        var negativ = s.StartsWith("-");
        s = s.TrimStart('-', '+').Trim();
        if (s.Length == 0 || !s.Any(char.IsDigit)) return null;

        // Muss ein reiner Zahlentext sein — keine Mehrfach-Werte in einer Zelle.
        if (s.Any(c => !char.IsDigit(c) && c != '.' && c != ',' && c != ' '))
            return null;
        s = s.Replace(" ", ""); // inneres 1 234,56 → 1234,56

        var hatPunkt = s.Contains('.');
        var hatKomma = s.Contains(',');
        string normalisiert;
        if (hatPunkt && hatKomma)
        {
            // Examples: in "1.234,56" the last separator is a comma, giving 1234.56; "1,234.56"
            // also gives 1234.56.
            normalisiert = s.LastIndexOf(',') > s.LastIndexOf('.')
                ? s.Replace(".", "").Replace(',', '.')
                : s.Replace(",", "");
        }
        else if (hatKomma)
        {
            var anzahl = s.Count(c => c == ',');
            // "1,5" gives 1.5, while "1,234,567" gives 1234567.
            normalisiert = anzahl > 1 ? s.Replace(",", "") : s.Replace(',', '.');
        }
        else if (hatPunkt)
        {
            var anzahl = s.Count(c => c == '.');
            // A single dot stays decimal, so "1.234" parses as 1.234 and not 1234; "1.234.567"
            // gives 1234567.
            normalisiert = anzahl > 1 ? s.Replace(".", "") : s;
        }
        else
        {
            normalisiert = s;
        }

        // Parsing uses the invariant culture, so the result does not depend on the machine's
        // regional settings.
        if (!decimal.TryParse(normalisiert, NumberStyles.Number, CultureInfo.InvariantCulture, out var wert))
            return null;
        return negativ ? -wert : wert;
    }
}
