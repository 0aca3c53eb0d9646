/*
 * Checks an EN 16931 e-invoice given as a file path, string, bytes or parsed XDocument. The string
 * and file entry points lead into the byte overload, and that one leads into the XDocument
 * overload. The root element's name and namespace decide between CII and UBL and pick the matching
 * regelsatz, which runs over an XpDokument wrapper of the document. Each yielded violation becomes
 * an En16931Befund with a severity and, where the node lies inside an invoice line, a 1-based line
 * position. Input that cannot be read gives a result with a single FMT-00 error and no Syntax,
 * while an unknown root gives FMT-01. An En16931Abbruch during the rule run replaces everything
 * with one FMT-05 error.
 */
using System.Xml.Linq;
using BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

namespace BribeRio.SharedModels.Services.ERechnung.En16931;

using Xp = XpDokument;

/// <summary>Syntax einer E-Rechnung nach EN 16931.</summary>
public enum En16931Syntax { Cii, Ubl }

/// <summary>
/// The HTML report sorts by this enum, so the declaration order puts Fehler before Warnung before
/// Hinweis.
/// </summary>
public enum En16931Schwere { Fehler, Warnung, Hinweis }

/// <summary>
/// A finding's Bereich decides which heading of the HTML report it appears under.
/// </summary>
public enum En16931Bereich { Format, Pflicht, Steuer, Summe, ZuAbschlag, Rundung, Codeliste, Syntax }

/// <summary>Ein Prüfbefund.</summary>
public sealed record En16931Befund(
    string Regel,
    En16931Schwere Schwere,
    En16931Bereich Bereich,
    string Text,
    string TextEnglisch,
    int? Position = null);

/// <summary>Verstoß einer Regel gegen einen Knoten des Dokuments.</summary>
internal readonly record struct En16931Verstoss(string Regel, string Flag, XObject Knoten, string Text);

/// <summary>Gesamtergebnis.</summary>
public sealed class En16931Ergebnis
{
    public IReadOnlyList<En16931Befund> Befunde { get; init; } = Array.Empty<En16931Befund>();
    public En16931Syntax? Syntax { get; init; }
    public string? Spezifikation { get; init; }
    public string? Rechnungsnummer { get; init; }

    /// <summary>Welcher Regelsatz angewandt wurde.</summary>
    public string? Regelwerk { get; init; }

    /// <summary>
    /// A missing Spezifikation gives false, and the match is a case-insensitive substring test.
    /// </summary>
    public bool IstXRechnung => Spezifikation?.Contains("xrechnung", StringComparison.OrdinalIgnoreCase) ?? false;
    /// <summary>
    /// All counts are recomputed from Befunde on every access.
    /// </summary>
    public int Fehler => Befunde.Count(b => b.Schwere == En16931Schwere.Fehler);
    public int Warnungen => Befunde.Count(b => b.Schwere == En16931Schwere.Warnung);
    /// <summary>
    /// Only errors make a result invalid, so warnings and notes alone still give true.
    /// </summary>
    public bool Gueltig => Fehler == 0;

    /// <summary>
    /// Several findings of the same rule collapse into one entry, so this set can be smaller than
    /// Fehler.
    /// </summary>
    public IReadOnlySet<string> FehlerRegeln =>
        Befunde.Where(b => b.Schwere == En16931Schwere.Fehler).Select(b => b.Regel).ToHashSet(StringComparer.Ordinal);
}

public static class En16931Pruefung
{
    /// <summary>Größe, über die hinaus gar nicht erst gelesen wird.</summary>
    public const int MaxBytes = 50 * 1024 * 1024;

    // ── Einstieg ──

    public static En16931Ergebnis PruefeDatei(string pfad)
    {
        // The size is checked before anything is read, so files over 50 MiB (52,428,800 bytes)
        // never reach memory.
        var fi = new FileInfo(pfad);
        if (!fi.Exists) return Unlesbar("Datei nicht gefunden.", "File not found.");
        if (fi.Length > MaxBytes) return Unlesbar("Datei zu groß.", "File too large.");
        return Pruefe(File.ReadAllBytes(pfad));
    }

    /// <summary>
    /// A null string becomes empty and so ends in the "Keine Daten." finding of the byte overload.
    /// </summary>
    public static En16931Ergebnis Pruefe(string xml) => Pruefe(System.Text.Encoding.UTF8.GetBytes(xml ?? ""));

    public static En16931Ergebnis Pruefe(byte[] xml)
    {
        if (xml == null || xml.Length == 0) return Unlesbar("Keine Daten.", "No data.");

        XDocument dokument;
        try
        {
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,   // kein DOCTYPE, kein Entity-Expansion
                XmlResolver = null,                                   // kein XXE
                IgnoreComments = true,
            };
            using var ms = new MemoryStream(xml, writable: false);
            using var reader = System.Xml.XmlReader.Create(ms, settings);
            dokument = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or InvalidOperationException)
        {
            return Unlesbar("Kein gültiges XML: " + ex.Message, "Not well-formed XML: " + ex.Message);
        }
        return Pruefe(dokument);
    }

    public static En16931Ergebnis Pruefe(XDocument dokument)
    {
        // A null document or one without a root element both yield FMT-00.
        var wurzel = dokument?.Root;
        if (wurzel == null) return Unlesbar("Leeres XML.", "Empty XML.");

        En16931Syntax syntax;
        En16931Regelsatz regelsatz;
        string? spezifikation, nummer;
        // Name comparison includes the namespace, so a CrossIndustryInvoice root in any other
        // namespace falls through to FMT-01.
        if (wurzel.Name == (Rsm + "CrossIndustryInvoice"))
        {
            syntax = En16931Syntax.Cii;
            regelsatz = En16931Regelsatz.Cii;
            spezifikation = (string?)wurzel.Element(Rsm + "ExchangedDocumentContext")?.Element(Ram + "GuidelineSpecifiedDocumentContextParameter")?.Element(Ram + "ID");
            nummer = (string?)wurzel.Element(Rsm + "ExchangedDocument")?.Element(Ram + "ID");
        }
        else if (wurzel.Name == (Inv + "Invoice") || wurzel.Name == (Cn + "CreditNote"))
        {
            syntax = En16931Syntax.Ubl;
            regelsatz = En16931Regelsatz.Ubl;
            spezifikation = (string?)wurzel.Element(Cbc + "CustomizationID");
            nummer = (string?)wurzel.Element(Cbc + "ID");
        }
        else
        {
            // Syntax stays null here, which the report code reads as "not an EN 16931 e-invoice".
            // The root's local name is handed on for the finding text.
            return new En16931Ergebnis
            {
                Befunde = new[] { En16931Texte.Befund("FMT-01", En16931Schwere.Fehler, En16931Bereich.Format, null, wurzel.Name.LocalName) },
            };
        }

        var befunde = new List<En16931Befund>();
        var dok = new Xp(dokument!);
        try
        {
            // Findings are collected as regelsatz yields violations, so an abort midway leaves a
            // partial list that the catch block clears.
            foreach (var v in regelsatz.Pruefe(dok))
                befunde.Add(Befund(v, syntax, dok));
        }
        catch (En16931Abbruch ex)
        {
            // Ein nicht lesbarer Regelausdruck ist selbst ein Befund – niemals ein stilles "gültig".
            befunde.Clear();
            befunde.Add(En16931Texte.Befund("FMT-05", En16931Schwere.Fehler, En16931Bereich.Format, null, ex.Regel, ex.Message));
        }

        // Spezifikation and Rechnungsnummer are trimmed and stay null when their element is
        // absent.
        return new En16931Ergebnis
        {
            Syntax = syntax,
            Spezifikation = spezifikation?.Trim(),
            Rechnungsnummer = nummer?.Trim(),
            Regelwerk = $"{regelsatz.Name}, {regelsatz.Stand}",
            Befunde = befunde,
        };
    }

    /// <summary>Ordnet einen Verstoß der fachlichen Information der Norm zu.</summary>
    private static En16931Befund Befund(En16931Verstoss v, En16931Syntax syntax, Xp dok)
    {
        // Flags are matched case-sensitively, and any flag other than "fatal" or "warning" becomes
        // a Hinweis.
        var schwere = v.Flag switch
        {
            "fatal" => En16931Schwere.Fehler,
            "warning" => En16931Schwere.Warnung,
            _ => En16931Schwere.Hinweis,
        };
        var position = Position(v.Knoten, syntax);
        return En16931Texte.Befund(v.Regel, schwere, position, En16931Werte.Fuer(v.Regel, syntax, dok, v.Knoten, position), v.Text);
    }

    private static int? Position(XObject? knoten, En16931Syntax syntax)
    {
        // For an attribute, the search starts at its owning element, and any other node kind gives
        // null.
        var e = knoten as XElement ?? (knoten as XAttribute)?.Parent;
        for (var k = e; k != null; k = k.Parent)
        {
            // UBL lines count only when they are direct children of the root; deeper elements with
            // these names are passed over and the walk continues upward.
            if (syntax == En16931Syntax.Cii ? k.Name == (Ram + "IncludedSupplyChainTradeLineItem")
                    : (k.Name == (Cac + "InvoiceLine") || k.Name == (Cac + "CreditNoteLine")) && k.Parent?.Parent == null)
                return k.ElementsBeforeSelf(k.Name).Count() + 1;
        }
        // Nodes outside any invoice line, such as header fields, get no position.
        return null;
    }

    /// <summary>
    /// Syntax is left null, so these results read as unreadable or non-invoice input.
    /// </summary>
    private static En16931Ergebnis Unlesbar(string grund, string grundEnglisch) => new()
    {
        Befunde = new[] { new En16931Befund("FMT-00", En16931Schwere.Fehler, En16931Bereich.Format, grund, grundEnglisch) },
    };

    private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private static readonly XNamespace Inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private static readonly XNamespace Cn = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
}

/// <summary>Nur für <see cref="En16931Pruefung"/> – bricht die gesamte Prüfung ab.</summary>
internal sealed class En16931Abbruch : Exception
{
    /// <summary>
    /// Names the rule whose expression could not be evaluated, and it is reported in the FMT-05
    /// finding.
    /// </summary>
    public string Regel { get; }
    public En16931Abbruch(string regel, XpFehler fehler) : base(fehler.Message, fehler) => Regel = regel;
}
