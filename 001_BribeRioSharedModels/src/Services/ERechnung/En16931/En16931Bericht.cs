/*
 * Turns an En16931Ergebnis into the XRechnungValidationResult shape and builds short summaries and
 * a self-contained HTML report. AlsValidierung maps severities, texts and positions, optionally
 * writes the report to disk, and takes its Summary from Zusammenfassung, which Html also uses as
 * its heading. The englisch flag picks German or English throughout, except in Kurzbefund, which
 * only produces German. Across all of these methods, a result whose Syntax is null counts as input
 * that is not an EN 16931 invoice.
 */
using System.Net;
using System.Text;
using BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

namespace BribeRio.SharedModels.Services.ERechnung.En16931;

/// <summary>
/// Brücke zum Bereich <c>SharedModels.Services.ERechnung</c> (KoSIT): Die EN-16931-Befunde erscheinen
/// dort <b>zusätzlich</b> zum Ergebnis des Prüfmoduls in derselben Form wie dessen Befunde. Sie ersetzen
/// das Ergebnis des Prüfmoduls nicht: Die offizielle XRechnung-Prüfung bleibt maßgeblich.
/// </summary>
public static class En16931Bericht
{
    /// <summary>EN-16931-Ergebnis als eine der Ergebnisform des Prüfmoduls fremde Validierung.</summary>
    public static XRechnungValidationResult AlsValidierung(En16931Ergebnis ergebnis, string xmlPfad, bool englisch = false, string? htmlOrdner = null)
    {
        // Only the result must be non-null; a null or empty xmlPfad is handled below.
        ArgumentNullException.ThrowIfNull(ergebnis);
        var befunde = ergebnis.Befunde.Select(b => new ValidationMessage
        {
            Severity = b.Schwere switch
            {
                En16931Schwere.Fehler => Severity.Error,
                En16931Schwere.Warnung => Severity.Warning,
                _ => Severity.Information,
            },
            RuleId = b.Regel,
            Text = englisch ? b.TextEnglisch : b.Text,
            Location = b.Position is { } p ? (englisch ? "Line " : "Position ") + p : "",
        }).ToList();

        // Stays empty when no folder is given, and then no file is written.
        var bericht = "";
        if (htmlOrdner != null)
        {
            // The folder is created if needed. The file name is the XML base name plus "-en16931-"
            // plus local time to the second, so two reports for the same file within one second
            // overwrite each other.
            Directory.CreateDirectory(htmlOrdner);
            // Without a path, the base name falls back to "e-rechnung" and the report header omits
            // the file name.
            var basis = string.IsNullOrEmpty(xmlPfad) ? "e-rechnung" : Path.GetFileNameWithoutExtension(xmlPfad);
            bericht = Path.Combine(htmlOrdner, basis + "-en16931-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".html");
            // Written as UTF-8 without a byte order mark, which matches the meta charset in the
            // page.
            File.WriteAllText(bericht, Html(ergebnis, string.IsNullOrEmpty(xmlPfad) ? "" : Path.GetFileName(xmlPfad), englisch), new UTF8Encoding(false));
        }

        return new XRechnungValidationResult
        {
            IsValid = ergebnis.Gueltig,
            Errors = ergebnis.Fehler,
            Warnings = ergebnis.Warnungen,
            Summary = Zusammenfassung(ergebnis, englisch),
            Messages = befunde,
            ReportHtmlPath = bericht,
            RawXmlPath = xmlPfad ?? "",
        };
    }

    /// <summary>Zusammenfassung, wie sie in der Statusleiste und im Bericht steht.</summary>
    public static string Zusammenfassung(En16931Ergebnis e, bool englisch = false)
    {
        // Notes alone still count as "all rules met". For example, 2 errors and 1 warning give "EN
        // 16931-1 (all CEN rules): 2 errors, 1 warning".
        if (e.Syntax == null)
            return englisch ? "Not an EN 16931 e-invoice" : "Keine E-Rechnung nach EN 16931";
        if (e.Fehler == 0 && e.Warnungen == 0)
            return englisch ? "EN 16931-1: all CEN rules met" : "EN 16931-1: alle Regeln der CEN erfüllt";
        var zw = new List<string>();
        if (e.Fehler > 0) zw.Add(englisch ? Anzahl(e.Fehler, "error", "errors") : Anzahl(e.Fehler, "Fehler", "Fehler"));
        if (e.Warnungen > 0) zw.Add(englisch ? Anzahl(e.Warnungen, "warning", "warnings") : Anzahl(e.Warnungen, "Warnung", "Warnungen"));
        return (englisch ? "EN 16931-1 (all CEN rules): " : "EN 16931-1 (alle Regeln der CEN): ") + string.Join(", ", zw);
    }

    /// <summary>Einordnung in einem Satz, den die XRechnung- und ZUGFeRD-Ansichten (BribeRio) zeigen.</summary>
    public static string Kurzbefund(En16931Ergebnis e)
    {
        // The rule list holds at most four distinct rule ids and appends " …" when there are more.
        // The count shown is the number of error findings, not of rules: 6 errors across 5 rules
        // print "6 Fehler" with four ids and the ellipsis.
        if (e.Syntax == null) return "";
        if (e.Fehler == 0)
            return e.Warnungen > 0
                ? "EN 16931: ohne Fehler, " + Anzahl(e.Warnungen, "Warnung", "Warnungen")
                : "EN 16931: ohne Befund";
        var regeln = e.FehlerRegeln.Take(4).ToList();
        var rest = e.FehlerRegeln.Count - regeln.Count;
        return "EN 16931: " + Anzahl(e.Fehler, "Fehler", "Fehler") + " (" + string.Join(", ", regeln) + (rest > 0 ? " …" : "") + ")";
    }

    /// <summary>Wie <see cref="Kurzbefund"/> – für Aufrufer außerhalb des Regelnamensraums.</summary>
    public static string KurzbefundAusXml(string xml) =>
        string.IsNullOrWhiteSpace(xml) ? "" : Kurzbefund(En16931Pruefung.Pruefe(xml));

    /// <summary>
    /// Only exactly 1 takes the singular, and the callers never pass 0.
    /// </summary>
    private static string Anzahl(int n, string eins, string mehr) => n + " " + (n == 1 ? eins : mehr);

    /// <summary>HTML-Bericht im Aufbau des Prüfberichts der Norm: Befunde je Gruppe, darunter Regel, Beschreibung.</summary>
    public static string Html(En16931Ergebnis e, string datei, bool englisch = false)
    {
        // Every value taken from the result or file name goes through HtmlEncode, while the fixed
        // markup strings are appended as they are.
        string H(string s) => WebUtility.HtmlEncode(s);
        var s = new StringBuilder();
        // The styles are inline, with a dark-mode variant, so the written file needs no other
        // resources.
        s.Append("<!doctype html><html lang=\"").Append(englisch ? "en" : "de").Append("\"><head><meta charset=\"utf-8\"><title>EN 16931</title><style>")
            .Append(":root{--text:#1f2933;--leise:#52606d;--linie:#d9dee3;--fehler:#b42318;--warnung:#b54708;--grund:#ffffff;}")
            .Append("@media (prefers-color-scheme:dark){:root{--text:#e4e7eb;--leise:#9aa5b1;--linie:#3e4c59;--fehler:#f97066;--warnung:#fdb022;--grund:#1f2933;}}")
            .Append("body{font-family:'Segoe UI',sans-serif;font-size:13px;color:var(--text);background:var(--grund);margin:16px;}")
            .Append("h1{font-size:16px;margin:0 0 4px;}h2{font-size:13px;margin:16px 0 4px;color:var(--leise);text-transform:uppercase;letter-spacing:.04em;}")
            .Append("table{border-collapse:collapse;width:100%;}td{border-top:1px solid var(--linie);padding:4px 6px;vertical-align:top;}")
            .Append(".r{white-space:nowrap;font-family:Consolas,monospace;}.s{white-space:nowrap;}.f{color:var(--fehler);}.w{color:var(--warnung);}.l{color:var(--leise);}")
            .Append("</style></head><body>");
        s.Append("<h1>").Append(H(Zusammenfassung(e, englisch))).Append("</h1><div class=\"l\">");
        // Each metadata piece that is present is followed by a separator, and Regelwerk always
        // closes the line.
        if (datei.Length > 0) s.Append(H(datei)).Append(" · ");
        if (e.Rechnungsnummer != null) s.Append(H((englisch ? "Invoice " : "Rechnung ") + e.Rechnungsnummer)).Append(" · ");
        if (e.Syntax != null)
            s.Append(e.Syntax == En16931Syntax.Cii ? "CII (ZUGFeRD/Factur-X, XRechnung CII)" : "UBL (XRechnung UBL, Peppol)").Append(" · ");
        s.Append(H(e.Regelwerk ?? "")).Append("</div>");
        if (e.Befunde.Count == 0) s.Append("<p>").Append(englisch ? "No findings." : "Keine Befunde.").Append("</p>");
        foreach (var (bereich, de, en) in Gliederung)
        {
            var gruppe = e.Befunde.Where(x => x.Bereich == bereich).OrderBy(x => x.Schwere).ThenBy(x => x.Position ?? 0).ToList();
            if (gruppe.Count == 0) continue;
            s.Append("<h2>").Append(H(englisch ? en : de)).Append("</h2><table>");
            foreach (var b in gruppe)
            {
                // The letters match the CSS classes above, which colour errors, warnings and
                // notes.
                var klasse = b.Schwere == En16931Schwere.Fehler ? "f" : b.Schwere == En16931Schwere.Warnung ? "w" : "l";
                var stufe = b.Schwere switch { En16931Schwere.Fehler => englisch ? "Error" : "Fehler", En16931Schwere.Warnung => englisch ? "Warning" : "Warnung", _ => englisch ? "Note" : "Hinweis" };
                s.Append("<tr><td class=\"s ").Append(klasse).Append("\">").Append(stufe)
                    .Append("</td><td class=\"r\">").Append(H(b.Regel)).Append("</td><td>")
                    .Append(H(englisch ? b.TextEnglisch : b.Text)).Append("</td></tr>");
            }
            s.Append("</table>");
        }
        // Shown only when the specification identifier contains "xrechnung".
        if (e.IstXRechnung)
            s.Append("<p class=\"l\">").Append(englisch
                ? "The XRechnung rules (BR-DE) and the XML schema are checked by the KoSIT validation module."
                : "Die XRechnung-Regeln (BR-DE) und das XML-Schema prüft das KoSIT-Prüfmodul.").Append("</p>");
        s.Append("</body></html>");
        return s.ToString();
    }

    /// <summary>Gruppen des Berichts, in der Reihenfolge des Prüfberichts.</summary>
    private static readonly (En16931Bereich, string, string)[] Gliederung = {
        (En16931Bereich.Format, "Lesbarkeit", "Readability"),
        (En16931Bereich.Pflicht, "Pflichtangaben", "Mandatory information"),
        (En16931Bereich.Steuer, "Umsatzsteuer", "VAT"),
        (En16931Bereich.Summe, "Summen", "Totals"),
        (En16931Bereich.ZuAbschlag, "Zu- und Abschläge", "Allowances and charges"),
        (En16931Bereich.Rundung, "Rundung und Nachkommastellen", "Rounding and decimals"),
        (En16931Bereich.Codeliste, "Codelisten", "Code lists"),
        (En16931Bereich.Syntax, "Syntax (CII/UBL)", "Syntax (CII/UBL)"),
    };
}
