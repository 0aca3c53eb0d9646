using System.Xml;

namespace BribeRio.SharedModels.Services.ERechnung;

/// <summary>
/// Welches XML-Ausgabeformat zu welcher Datei gehört und ob ein Format in eine
/// PDF passt.
/// </summary>
public static class ERechnungFormatWahl
{
    /// <summary>
    /// Matched as a prefix, so the invoice and credit note namespaces both qualify.
    /// </summary>
    private const string UblNamensraum = "urn:oasis:names:specification:ubl:schema:xsd:";

    /// <summary>
    /// Every value other than Ubl yields CII.
    /// </summary>
    public static ERechnungAusgabe XmlDatei(ERechnungXmlVorgabe vorgabe)
        => vorgabe == ERechnungXmlVorgabe.Ubl
            ? ERechnungAusgabe.XRechnungUbl
            : ERechnungAusgabe.XRechnungCii;

    /// <summary>
    /// Für die PDF: mit Leitweg-ID stets XRechnung als CII.
    /// Sonst entscheidet die PDF-Vorgabe.
    /// </summary>
    public static ERechnungAusgabe FuerPdf(ERechnungPdfVorgabe vorgabe, string leitwegId)
        => vorgabe == ERechnungPdfVorgabe.En16931 && string.IsNullOrWhiteSpace(leitwegId)
            ? ERechnungAusgabe.En16931Cii
            : ERechnungAusgabe.XRechnungCii;

    /// <summary>Passt das Format in eine PDF? UBL ist ein eigenes Wurzelelement.</summary>
    public static bool PasstInPdf(ERechnungAusgabe ausgabe)
        => ausgabe != ERechnungAusgabe.XRechnungUbl;

    /// <summary>Kurzform für Status- und Testausgaben.</summary>
    public static string Kuerzel(ERechnungAusgabe ausgabe)
        => ausgabe switch
        {
            ERechnungAusgabe.XRechnungUbl => "UBL",
            ERechnungAusgabe.En16931Cii => "EN16931",
            _ => "CII",
        };

    /// <summary>
    /// Erkennt Format und Profil aus den Daten statt aus der Dateiendung. Das
    /// Profil folgt aus der CustomizationID im Inhalt. Ein CII-Beleg ohne
    /// XRechnung-Kennung wird nicht als XRechnung, sondern als EN 16931
    /// eingestuft; UBL wird nur mit XRechnung-Kennung erkannt.
    /// </summary>
    public static ERechnungAusgabe? Erkenne(byte[] xml)
    {
        // Null means empty, malformed or unrecognised content.
        var (wurzelName, istUbl, kennung) = Lies(xml);
        // Only the local name is compared, so a CrossIndustryInvoice root in any namespace counts
        // as CII.
        if (wurzelName == "CrossIndustryInvoice" && !istUbl)
        {
            return Enthaelt(kennung, "xrechnung")
                ? ERechnungAusgabe.XRechnungCii
                : ERechnungAusgabe.En16931Cii;
        }

        if (istUbl)
        {
            // UBL without an XRechnung identifier returns null rather than an EN 16931 variant.
            return Enthaelt(kennung, "xrechnung")
                ? ERechnungAusgabe.XRechnungUbl
                : null;
        }

        return null;
    }

    /// <summary>
    /// Ist der Inhalt eine UBL-Rechnung oder -Gutschrift im UBL-Namensraum?
    /// </summary>
    public static bool IstUbl(byte[] xml)
        => Lies(xml).Item2;

    /// <summary>CustomizationID aus dem Inhalt (Wurzelelement oder SpecifiedDocumentContext), oder null.</summary>
    public static string Kennung(byte[] xml)
        => Lies(xml).Item3;

    private static bool Enthaelt(string text, string teil)
        => text?.IndexOf(teil, StringComparison.OrdinalIgnoreCase) >= 0;

    private static (string wurzelName, bool istUbl, string kennung) Lies(byte[] xml)
    {
        if (xml == null || xml.Length <= 0)
        {
            return (null, false, null);
        }

        try
        {
            // DTDs are prohibited and nothing external is resolved. A document with a DOCTYPE
            // throws XmlException and ends up as unrecognised.
            var einstellungen = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true
            };
            using (var stream = new System.IO.MemoryStream(xml, writable: false))
            using (var reader = XmlReader.Create(stream, einstellungen))
            {
                // Skips the declaration and whitespace to reach the root. Anything other than an
                // element there ends the read.
                if (reader.MoveToContent() != XmlNodeType.Element)
                {
                    return (null, false, null);
                }

                string wurzel = reader.LocalName;
                bool ubl = (wurzel == "Invoice" || wurzel == "CreditNote")
                    && reader.NamespaceURI.StartsWith(UblNamensraum, StringComparison.Ordinal);
                bool imKontext = false;
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    if (ubl)
                    {
                        // Depth 1 limits the search to direct children of the root, so a nested
                        // CustomizationID is not taken.
                        if (reader.LocalName == "CustomizationID" && reader.Depth == 1)
                        {
                            return (wurzel, true, reader.ReadElementContentAsString());
                        }
                        continue;
                    }

                    // In CII the ID after the guideline context parameter carries the profile.
                    // Once ExchangedDocument starts, the header context is over and the search
                    // stops.
                    if (reader.LocalName == "GuidelineSpecifiedDocumentContextParameter")
                    {
                        imKontext = true;
                    }
                    else if (imKontext && reader.LocalName == "ID")
                    {
                        return (wurzel, false, reader.ReadElementContentAsString());
                    }
                    else if (reader.LocalName == "ExchangedDocument")
                    {
                        break;
                    }
                }

                // Reached when no identifier was found; kennung is then null.
                return (wurzel, ubl, null);
            }
        }
        catch (XmlException)
        {
            // Malformed XML is reported like empty input instead of throwing.
            return (null, false, null);
        }
    }
}
