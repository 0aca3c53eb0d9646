/*
 * Exports an analysis table to a file, either CSV or xlsx, chosen by a case-insensitive format
 * string; any other format throws NotSupportedException. CSV uses semicolons and German number and
 * date formats, while xlsx keeps numbers, dates and booleans as native cell types.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;

namespace BribeRio.Database.Analyse.Ki;

public static class AnalyseKiExportWriter
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public static void Schreibe(AnalyseKiTabelle t, string format, string pfad)
    {
        if (string.Equals(format, "xlsx", StringComparison.OrdinalIgnoreCase)) SchreibeXlsx(t, pfad);
        else if (string.Equals(format, "csv", StringComparison.OrdinalIgnoreCase)) SchreibeCsv(t, pfad);
        else throw new NotSupportedException($"Exportformat '{format}' wird nicht unterstuetzt (csv|xlsx).");
    }

    private static void SchreibeCsv(AnalyseKiTabelle t, string pfad)
    {
        var sb = new StringBuilder();
        // Header row; column names pass through the same quoting as values.
        sb.AppendLine(string.Join(";", t.Spalten.Select(CsvZelle)));
        foreach (var zeile in t.Zeilen)
            sb.AppendLine(string.Join(";", zeile.Select(w => CsvZelle(CsvWert(w)))));
        // UTF-8 mit BOM fuer Excel-Kompatibilitaet
        File.WriteAllText(pfad, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    private static string CsvWert(object? w) => w switch
    {
        null => "",
        decimal d => d.ToString("0.00", De),
        double d => d.ToString("0.00", De),
        DateTime dt => dt.ToString("dd.MM.yyyy HH:mm", De),
        bool b => b ? "ja" : "nein",
        _ => w.ToString() ?? "",
    };

    private static string CsvZelle(string s)
    {
        // A cell containing ';', '"' or a line feed is wrapped in quotes with inner quotes
        // doubled, so a"b is written as "a""b".
        if (s.Contains(';') || s.Contains('"') || s.Contains('\n')) return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }

    private static void SchreibeXlsx(AnalyseKiTabelle t, string pfad)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Daten");
        for (int c = 0; c < t.Spalten.Count; c++)
        {
            ws.Cell(1, c + 1).Value = t.Spalten[c];
            ws.Cell(1, c + 1).Style.Font.Bold = true;
        }
        for (int r = 0; r < t.Zeilen.Count; r++)
        {
            for (int c = 0; c < t.Spalten.Count; c++)
            {
                // Missing cells become blank, and cells beyond the column count are dropped.
                var wert = c < t.Zeilen[r].Count ? t.Zeilen[r][c] : null;
                var zelle = ws.Cell(r + 2, c + 1);
                XLCellValue v = wert switch
                {
                    null => Blank.Value,
                    decimal d => d,
                    double d => d,
                    int i => i,
                    long l => l,
                    DateTime dt => dt,
                    bool b => b,
                    _ => wert.ToString(),
                };
                zelle.Value = v;
            }
        }
        // Widths are measured over at most rows 1 to 200: with 500 data rows, the header and the
        // first 199 rows decide.
        ws.Columns().AdjustToContents(1, Math.Min(t.Zeilen.Count + 1, 200));
        wb.SaveAs(pfad);
    }
}
