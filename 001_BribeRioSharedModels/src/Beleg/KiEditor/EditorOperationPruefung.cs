/*
 * Validates a batch of editor operations against the read state before any of them is applied, and
 * returns the first problem as a German message or null. Pruefe walks the operations in order. For
 * each one it checks for a known kind, customer-data placeholders and text length, then applies
 * the rules for that kind. Value limits come from Werte, header values from KopfWert and
 * references to existing positions from Bezug. Two sets filled during the walk tie the operations
 * together: a position removed earlier may not be changed or moved later, and one changed earlier
 * may not be removed. Every position number is checked against the count in the read state, not
 * against the state left by earlier operations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using BribeRio.SharedModels.Steuerung;

namespace BribeRio.SharedModels.Beleg.KiEditor;

/// <summary>
/// Prüft die Operationen des KI-Editors, bevor sie angewendet werden.
/// </summary>
public static class EditorOperationPruefung
{
    /// <summary>Höchstens so viele Operationen je Schritt.</summary>
    public const int HoechstOperationen = 100;

    /// <summary>Höchstens so viele Zeichen je Textfeld.</summary>
    public const int HoechstTextlaenge = 4000;

    /// <summary>
    /// Prüft eine Operationsfolge gegen den gelesenen Stand.
    /// </summary>
    /// <param name="operationen">Die Operationen in Reihenfolge.</param>
    /// <param name="basis">Der Stand, auf dem sie anzuwenden sind.</param>
    /// <returns>Eine deutsche Fehlermeldung, oder <c>null</c> wenn alles passt.</returns>
    public static string? Pruefe(
        IReadOnlyList<EditorOperation>? operationen,
        EditorZustand basis,
        bool schutzAktiv = false)
    {
        // A missing basis throws instead of returning a message, because every reference check
        // needs its positions.
        ArgumentNullException.ThrowIfNull(basis);

        // A null list and an empty list get the same message, and a list of 101 or more is refused
        // before any operation is examined.
        if (operationen is null || operationen.Count == 0)
        {
            return "Mindestens eine Operation angeben.";
        }

        if (operationen.Count > HoechstOperationen)
        {
            return $"Höchstens {HoechstOperationen} Operationen je Schritt.";
        }

        // anzahl is fixed from the read state, and additions in the same step do not raise it.
        // With 3 positions, a move with nach 4 is rejected even if an earlier operation added a
        // row.
        var anzahl = basis.Positionen.Count;
        // Both sets hold 1-based numbers as resolved by Bezug, so a removal by schluessel and a
        // change by position number still collide when they resolve to the same row.
        var entfernt = new HashSet<int>();
        var geaendert = new HashSet<int>();
        // Only these three Belegarten let Werte accept negative quantities, and the match is
        // case-sensitive.
        var gutschrift = Gutschriftarten.Contains(basis.Belegart, StringComparer.Ordinal);

        for (var i = 0; i < operationen.Count; i++)
        {
            var op = operationen[i];
            // nr is 1-based, so the first operation is reported as "Operation 1".
            var nr = i + 1;
            // Every kind-specific message gets this prefix with the operation number and its kind.
            string? Fehler(string text) => $"Operation {nr} ({op.Art}): {text}";

            if (op is null)
            {
                return $"Operation {nr} fehlt.";
            }

            // The kind must match an entry of EditorOperationsArt.Alle exactly, including case,
            // and the message lists the allowed kinds.
            if (!EditorOperationsArt.Alle.Contains(op.Art, StringComparer.Ordinal))
            {
                return $"Operation {nr}: unbekannte Art „{op.Art}“ (erlaubt: {string.Join(", ", EditorOperationsArt.Alle)}).";
            }

            // Kundendatenschutz: kein Feld darf einen Platzhalter enthalten.
            var platzhalter = EditorPlatzhalter.ErstesFeldMitPlatzhalter(op, schutzAktiv);
            // Runs before the length and kind checks. artikelNr and einheit may hold a bare
            // customer ID, while schutzAktiv makes IDs inside running text count as well.
            if (platzhalter is not null)
            {
                return Fehler(
                    $"Das Feld {platzhalter} enthält einen Platzhalter des Kundendatenschutzes " +
                    "([…] bzw. K-17). Echte Werte einsetzen oder das Feld weglassen.");
            }

            // Covers the same text fields as the placeholder check, including a string wert. The
            // first field longer than 4000 characters is named.
            var lang = ZuLangesTextfeld(op);
            if (lang is not null)
            {
                return Fehler($"Das Feld {lang} ist länger als {HoechstTextlaenge} Zeichen.");
            }

            switch (op.Art)
            {
                case EditorOperationsArt.PositionHinzufuegen:
                {
                    // Without an explicit zeilenart, a row with produktId 5 or an artikelNr gets
                    // null, which means an article row, and a row with neither becomes "frei". An
                    // explicit value is taken as given and must be one of the four words.
                    var zeilenart = op.Zeilenart ?? (op.ProduktId is > 0 || !string.IsNullOrWhiteSpace(op.ArtikelNr) ? null : "frei");
                    if (zeilenart is not (null or "frei" or "leerzeile" or "text" or "versand"))
                    {
                        return Fehler("zeilenart muss frei, leerzeile, text oder versand sein.");
                    }

                    // null is allowed here, but 0 and negative ids are refused.
                    if (op.ProduktId is not null and <= 0)
                    {
                        return Fehler("produktId muss größer 0 sein.");
                    }

                    // A row without product or artikelNr needs a bezeichnung unless it is a
                    // leerzeile, so "text" and "versand" rows need one too.
                    if (op.ProduktId is null
                        && string.IsNullOrWhiteSpace(op.ArtikelNr)
                        && zeilenart != "leerzeile"
                        && string.IsNullOrWhiteSpace(op.Bezeichnung))
                    {
                        return Fehler("Eine Position ohne Artikel braucht eine Bezeichnung.");
                    }

                    // For additions nach may run from 0 to anzahl inclusive, while moves need 1 to
                    // anzahl. With 3 positions, 0 to 3 pass and 4 fails.
                    if (op.Nach is { } nach && (nach < 0 || nach > anzahl))
                    {
                        return Fehler($"nach muss zwischen 0 und {anzahl} liegen.");
                    }

                    if (Werte(op, gutschrift) is { } fehler)
                    {
                        return Fehler(fehler);
                    }

                    break;
                }

                case EditorOperationsArt.PositionAendern:
                {
                    if (Bezug(op, basis, out var pos) is { } fehler)
                    {
                        return Fehler(fehler);
                    }

                    // Blocks a change after a removal of the same position; the reverse order is
                    // caught in the removal branch.
                    if (entfernt.Contains(pos))
                    {
                        return Fehler($"Position {pos} wird im selben Schritt entfernt.");
                    }

                    // At least one of these twelve fields must be present. Only null counts as
                    // absent, so an empty string is a change.
                    var aendert = op.Bezeichnung is not null
                        || op.Beschreibung is not null
                        || op.Menge is not null
                        || op.Einheit is not null
                        || op.PreisNetto is not null
                        || op.PreisBrutto is not null
                        || op.RabattProzent is not null
                        || op.UstProzent is not null
                        || op.ArtikelNr is not null
                        || op.Hersteller is not null
                        || op.Zustand is not null
                        || op.Seriennummer is not null;

                    if (!aendert)
                    {
                        return Fehler("Kein Feld zum Ändern angegeben.");
                    }

                    // produktId is refused in a change even when other fields are valid.
                    if (op.ProduktId is not null)
                    {
                        return Fehler("Den Artikel einer Zeile tauscht man durch Entfernen und Hinzufügen.");
                    }

                    if (Werte(op, gutschrift) is { } wertfehler)
                    {
                        return Fehler(wertfehler);
                    }

                    // Recorded so that a later removal of the same position in this step is
                    // refused.
                    geaendert.Add(pos);
                    break;
                }

                case EditorOperationsArt.PositionEntfernen:
                {
                    if (Bezug(op, basis, out var pos) is { } fehler)
                    {
                        return Fehler(fehler);
                    }

                    // HashSet.Add returns false for a number already present, so removing one row
                    // twice, by number or by key, fails.
                    if (!entfernt.Add(pos))
                    {
                        return Fehler($"Position {pos} wird doppelt entfernt.");
                    }

                    if (geaendert.Contains(pos))
                    {
                        return Fehler($"Position {pos} wird im selben Schritt geändert und entfernt.");
                    }

                    break;
                }

                case EditorOperationsArt.PositionVerschieben:
                {
                    if (Bezug(op, basis, out var pos) is { } fehler)
                    {
                        return Fehler(fehler);
                    }

                    if (entfernt.Contains(pos))
                    {
                        return Fehler($"Position {pos} wird im selben Schritt entfernt.");
                    }

                    // Unlike for additions, nach is mandatory here and must lie between 1 and
                    // anzahl.
                    if (op.Nach is not { } nach || nach < 1 || nach > anzahl)
                    {
                        return Fehler($"nach (Ziel) muss zwischen 1 und {anzahl} liegen.");
                    }

                    break;
                }

                case EditorOperationsArt.KundeSetzen:
                    // Missing, zero and negative ids all get the same message.
                    if (op.KundeId is null or <= 0)
                    {
                        return Fehler("kundeId fehlt.");
                    }

                    break;

                case EditorOperationsArt.KopfSetzen:
                {
                    // The field name must match EditorKopfFeld.Alle exactly. KopfWert then checks
                    // the value, and its parsed result is thrown away here.
                    if (string.IsNullOrWhiteSpace(op.Feld)
                        || !EditorKopfFeld.Alle.Contains(op.Feld, StringComparer.Ordinal))
                    {
                        return Fehler($"Unbekanntes Feld „{op.Feld}“ (erlaubt: {string.Join(", ", EditorKopfFeld.Alle)}).");
                    }

                    if (KopfWert(op.Feld, op.Wert, out _, schutzAktiv) is { } fehler)
                    {
                        return Fehler(fehler);
                    }

                    break;
                }

                case EditorOperationsArt.Auswahl:
                    // A missing positionen list is treated as empty and passes, and each listed
                    // number must lie between 1 and anzahl.
                    if ((op.Positionen ?? []).Any(p => p < 1 || p > anzahl))
                    {
                        return Fehler($"positionen müssen zwischen 1 und {anzahl} liegen.");
                    }

                    break;
            }
        }

        // null means that every operation passed all checks.
        return null;
    }

    /// <summary>
    /// Prüft den Wert eines Kopffeldes.
    /// </summary>
    /// <param name="feld">Der Name des Feldes.</param>
    /// <param name="wert">Der Wert aus dem Schritt.</param>
    /// <param name="gelesen">Der gelesene, typisierte Wert.</param>
    /// <returns>Eine deutsche Fehlermeldung, oder <c>null</c>.</returns>
    public static string? KopfWert(string feld, JsonElement? wert, out object? gelesen, bool schutzAktiv = false)
    {
        // gelesen stays null on every error path and for a missing value.
        gelesen = null;
        // An absent value or a JSON null is accepted without a message and leaves gelesen null.
        if (wert is null || wert.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        var json = wert.Value;
        // Strings are used as they are, and numbers through their raw JSON text. Booleans, arrays
        // and objects give null and are rejected.
        var text = json.ValueKind == JsonValueKind.String
            ? json.GetString()
            : json.ValueKind == JsonValueKind.Number
                ? json.GetRawText()
                : null;

        if (text is null)
        {
            return $"wert für {feld} muss Text, Zahl oder null sein.";
        }

        // Checks run in this order: date, whole number, percent or amount, preismodus, then free
        // text. The first list that contains feld decides.
        if (EditorKopfFeld.Datumsfelder.Contains(feld, StringComparer.Ordinal))
        {
            // After trimming, the text must be exactly a four-digit year, two-digit month and
            // two-digit day joined by hyphens, so day-first forms with dots fail.
            if (!DateTime.TryParseExact(
                    text.Trim(),
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var datum))
            {
                return $"wert für {feld} muss ein Datum yyyy-MM-dd sein.";
            }

            // Years 2000 and 2100 themselves are accepted.
            if (datum.Year is < 2000 or > 2100)
            {
                return $"wert für {feld} liegt außerhalb 2000–2100.";
            }

            // Any time part is dropped, leaving only the date.
            gelesen = datum.Date;
            return null;
        }

        if (EditorKopfFeld.Ganzzahlfelder.Contains(feld, StringComparer.Ordinal))
        {
            // "-1" parses but fails the range of 0 to 3650, so it gets the same message as text
            // that is not a number.
            if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var zahl)
                || zahl is < 0 or > 3650)
            {
                return $"wert für {feld} muss eine ganze Zahl von 0 bis 3650 sein.";
            }

            gelesen = zahl;
            return null;
        }

        if (EditorKopfFeld.Prozentfelder.Contains(feld, StringComparer.Ordinal)
            || EditorKopfFeld.Betragsfelder.Contains(feld, StringComparer.Ordinal))
        {
            // No thousands separator or exponent is allowed. "1.5" parses, while "1,5" and a JSON
            // number written as "1e3" fail.
            if (!decimal.TryParse(
                    text.Trim(),
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture,
                    out var zahl))
            {
                return $"wert für {feld} muss eine Zahl mit Punkt als Dezimaltrenner sein.";
            }

            if (zahl < 0)
            {
                return $"wert für {feld} darf nicht negativ sein.";
            }

            // Percent fields are capped at HoechstOperationen, which is 100. Amounts have only the
            // lower bound of 0.
            if (EditorKopfFeld.Prozentfelder.Contains(feld, StringComparer.Ordinal) && zahl > HoechstOperationen)
            {
                return $"wert für {feld} liegt über 100 %.";
            }

            gelesen = zahl;
            return null;
        }

        if (feld == "preismodus")
        {
            // Case is ignored and the lower-case form is stored, so "Brutto" yields "brutto".
            var modus = text.Trim().ToLowerInvariant();
            if (modus != "netto" && modus != "brutto")
            {
                return "preismodus muss netto oder brutto sein.";
            }

            gelesen = modus;
            return null;
        }

        // Every other field is free text, and its length is measured before any trimming.
        if (text.Length > HoechstTextlaenge)
        {
            return $"wert für {feld} ist länger als {HoechstTextlaenge} Zeichen.";
        }

        // Auch Freitext im Kopf darf keine Platzhalter enthalten.
        if (EditorPlatzhalter.EnthaeltPlatzhalter(text, true, schutzAktiv))
        {
            // Header text always counts a bare customer ID as a placeholder, since the second
            // argument is true.
            return $"wert für {feld} enthält einen Platzhalter des Kundendatenschutzes.";
        }

        // The free text is stored untrimmed.
        gelesen = text;
        return null;
    }

    /// <summary>
    /// Löst den Bezug einer Bestandsposition auf: <c>schluessel</c> hat Vorrang
    /// vor <c>position</c>.
    /// </summary>
    /// <param name="op">Die Operation.</param>
    /// <param name="basis">Der gelesene Stand.</param>
    /// <param name="position">Die ausgewählte Positionsnummer.</param>
    /// <returns>Eine deutsche Fehlermeldung, oder <c>null</c>.</returns>
    public static string? Bezug(EditorOperation op, EditorZustand basis, out int position)
    {
        // 0 is returned on error paths and is never a valid number, since positions start at 1.
        position = 0;

        // Der Schlüssel trägt den Bezug allein und liefert die Nummer.
        if (!string.IsNullOrWhiteSpace(op.Schluessel))
        {
            // The key must match exactly, and if keys repeat, the first row wins. The row's Nr is
            // taken without a range check.
            var zeile = basis.Positionen.FirstOrDefault(p => string.Equals(p.Schluessel, op.Schluessel, StringComparison.Ordinal));
            if (zeile is null)
            {
                return $"Keine Position mit dem Schlüssel „{op.Schluessel}“ im gelesenen Stand.";
            }

            // A position given together with a key must agree with it. Position 2 with a key whose
            // row has Nr 3 is reported as a conflict.
            if (op.Position is int gegeben && gegeben != zeile.Nr)
            {
                return $"position {gegeben} und schluessel „{op.Schluessel}“ (Position {zeile.Nr}) widersprechen sich.";
            }

            position = zeile.Nr;
            return null;
        }

        // Without a key, the position number is required.
        if (op.Position is not int nr)
        {
            return "position oder schluessel fehlt.";
        }

        // A number is valid from 1 to the count of positions in the read state.
        if (nr < 1 || nr > basis.Positionen.Count)
        {
            return $"position muss zwischen 1 und {basis.Positionen.Count} liegen.";
        }

        position = nr;
        return null;
    }

    private static string? Werte(EditorOperation op, bool negativErlaubt)
    {
        // A quantity of 0 is always refused, and a negative one only when negativErlaubt is false.
        // A magnitude over one billion fails for either sign.
        if (op.Menge is { } menge)
        {
            if (menge == 0)
            {
                return "menge darf nicht 0 sein.";
            }

            if (menge < 0 && !negativErlaubt)
            {
                return "menge muss größer 0 sein (negativ nur in Gutschrift, Korrektur, Storno).";
            }

            if (Math.Abs(menge) > 1_000_000_000m)
            {
                return "menge ist unplausibel groß.";
            }
        }

        // Both percentages are checked against HoechstOperationen, so the accepted range is 0 to
        // 100 inclusive.
        if (op.RabattProzent is { } rabatt && (rabatt < 0 || rabatt > HoechstOperationen))
        {
            return "rabattProzent muss zwischen 0 und 100 liegen.";
        }

        if (op.UstProzent is { } ust && (ust < 0 || ust > HoechstOperationen))
        {
            return "ustProzent muss zwischen 0 und 100 liegen.";
        }

        // Prices may be negative; only their magnitude is limited.
        if (op.PreisNetto is { } netto && Math.Abs(netto) > 1_000_000_000m)
        {
            return "preisNetto ist unplausibel groß.";
        }

        if (op.PreisBrutto is { } brutto && Math.Abs(brutto) > 1_000_000_000m)
        {
            return "preisBrutto ist unplausibel groß.";
        }

        return null;
    }

    /// <summary>
    /// Belegart names matched case-sensitively in Pruefe to allow negative quantities.
    /// </summary>
    private static readonly string[] Gutschriftarten = ["Gutschrift", "Rechnungskorrektur", "Stornorechnung"];

    /// <summary>Der erste Textwert einer Operation, der zu lang ist.</summary>
    private static string? ZuLangesTextfeld(EditorOperation op)
    {
        // Texte yields fields in a fixed order, so the first over-long one is reported and null
        // fields are skipped.
        foreach (var (name, text) in EditorPlatzhalter.Texte(op))
        {
            if (text is not null && text.Length > HoechstTextlaenge)
            {
                return name;
            }
        }

        return null;
    }
}
