/*
 * Reads an attached spreadsheet file into a raw table of named sheets, each holding rows of
 * strings. An Excel workbook gives one sheet per worksheet, filled with each cell's formatted
 * text. A CSV or text file gives a single sheet named after the file; its rows are split by a
 * delimiter guessed from the first non-blank line. Each sheet stops at MaxZeilenJeBlatt rows, and
 * the table's truncation flag records that rows were dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;

namespace BribeRio.Database.Analyse.Ki.Import;

/// <summary>
/// Liest eine angehaengte CSV- oder Excel-Datei als Text ein: je Blatt hoechstens 5000 Zeilen.
/// </summary>
public static class AiTabellenParser
{
    private const int MaxZeilenJeBlatt = 5000;

    public static AiRohTabelle Parse(string pfad)
    {
        // Throws FileNotFoundException for a blank or missing path before the format is checked.
        if (string.IsNullOrWhiteSpace(pfad) || !File.Exists(pfad))
            throw new FileNotFoundException("Die Datei wurde nicht gefunden.", pfad);
        // The extension loses its dot and is lower-cased, so "Daten.XLSX" becomes "xlsx"; the same
        // value is stored as DateiTyp.
        var endung = Path.GetExtension(pfad).TrimStart('.').ToLowerInvariant();
        var tabelle = new AiRohTabelle { DateiName = Path.GetFileName(pfad), DateiTyp = endung };
        if (endung is "xlsx" or "xlsm")
        {
            using var wb = new XLWorkbook(pfad);
            foreach (var ws in wb.Worksheets)
            {
                var blatt = new AiRohBlatt { Name = ws.Name };
                // RangeUsed is null for an empty worksheet, which is still added as a sheet with
                // no rows.
                var bereich = ws.RangeUsed();
                if (bereich != null)
                    foreach (var zeile in bereich.Rows())
                    {
                        // Checked before a row is added, so a sheet keeps at most 5000 rows, and
                        // the flag is set only when a 5001st row exists.
                        if (blatt.Zeilen.Count == MaxZeilenJeBlatt) { tabelle.Abgeschnitten = true; break; }
                        blatt.Zeilen.Add(zeile.Cells().Select(c => c.GetFormattedString()).ToArray());
                    }
                tabelle.Blaetter.Add(blatt);
            }
        }
        else if (endung is "csv" or "txt")
        {
            var zeilen = File.ReadAllLines(pfad, Encoding.UTF8);
            // Blank lines are skipped both here and in the row loop. The stable sort keeps the
            // listed order on ties: two semicolons and two commas give a semicolon, and a line
            // with no candidate at all also gives a semicolon.
            var erste = zeilen.FirstOrDefault(z => z.Trim().Length > 0) ?? "";
            // Trennzeichen: das in der ersten Zeile haeufigste von Semikolon, Tab und Komma.
            char trenner = new[] { ';', '\t', ',' }.OrderByDescending(t => erste.Count(c => c == t)).First();
            var blatt = new AiRohBlatt { Name = Path.GetFileNameWithoutExtension(pfad) };
            foreach (var zeile in zeilen.Where(z => z.Trim().Length > 0))
            {
                if (blatt.Zeilen.Count == MaxZeilenJeBlatt) { tabelle.Abgeschnitten = true; break; }
                blatt.Zeilen.Add(Felder(zeile, trenner));
            }
            tabelle.Blaetter.Add(blatt);
        }
        else
        {
            // Any other extension, including the older xls format, ends here.
            throw new NotSupportedException("Nur CSV- und Excel-Dateien (xlsx) werden unterstuetzt.");
        }
        return tabelle;
    }

    /// <summary>Eine CSV-Zeile in Felder; Anfuehrungszeichen schliessen Trenner ein, "" steht fuer ".</summary>
    private static string[] Felder(string zeile, char trenner)
    {
        var felder = new List<string>();
        var feld = new StringBuilder();
        bool inAnfuehrung = false;
        for (int i = 0; i < zeile.Length; i++)
        {
            char c = zeile[i];
            // A doubled quote inside quotes becomes one quote, and the second is skipped. Any
            // other quote is dropped and only toggles the state. For example "a""b",c gives a"b
            // and c.
            if (c == '"' && inAnfuehrung && i + 1 < zeile.Length && zeile[i + 1] == '"') { feld.Append('"'); i++; }
            else if (c == '"') inAnfuehrung = !inAnfuehrung;
            else if (c == trenner && !inAnfuehrung) { felder.Add(feld.ToString().Trim()); feld.Clear(); }
            else feld.Append(c);
        }
        // The last field is added after the loop, so a line ending in the delimiter yields a
        // trailing empty field. Trimming also removes spaces that stood inside quotes at a field's
        // edges.
        felder.Add(feld.ToString().Trim());
        return felder.ToArray();
    }
}
