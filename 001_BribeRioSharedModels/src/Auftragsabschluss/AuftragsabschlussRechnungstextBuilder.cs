/*
 * Builds a plain-text invoice basis from a snapshot in a fixed order: header lines, performed
 * work, billable work times, billable materials and a closing notice. Only entries flagged
 * billable are listed, and an empty section prints a single dash. Numbers use the current culture,
 * so the same snapshot can give different text under different cultures.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BribeRio.SharedModels.Auftragsabschluss;

/// <summary>
/// Erstellt aus eingefrorenen Snapshot-Daten einen Textentwurf als Rechnungsgrundlage.
/// </summary>
public static class AuftragsabschlussRechnungstextBuilder
{
    /// <summary>
    /// Reads only the snapshot. The final TrimEnd drops the trailing line break, so the text ends
    /// with the notice sentence.
    /// </summary>
    public static string Erstellen(AuftragsabschlussSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The culture decides grouping and decimal marks; for example, 1234.5 with N2 gives
        // 1.234,50 under de-DE and 1,234.50 under en-US.
        var kultur = CultureInfo.CurrentCulture;
        var text = new StringBuilder();
        text.AppendLine("RECHNUNGSGRUNDLAGE AUS AUFTRAGSABSCHLUSS");
        // Zeile skips a label whose value is empty or whitespace, so a missing field leaves no
        // bare "Label:" line.
        Zeile(text, "Auftrag", snapshot.Auftragsnummer);
        Zeile(text, "Auftragsart", snapshot.Auftragsart);
        Zeile(text, "Kunde", snapshot.KundeName);
        Zeile(text, "Objekt", snapshot.ObjektName);
        Zeile(text, "Mängelbericht", snapshot.MangelberichtNummer);
        Zeile(text, "Laufkarte", snapshot.LaufkartenNummer);
        text.AppendLine();

        text.AppendLine("Durchgeführte Arbeiten");
        text.AppendLine(string.IsNullOrWhiteSpace(snapshot.DurchgefuehrteArbeiten)
            ? "-"
            : snapshot.DurchgefuehrteArbeiten.Trim());
        text.AppendLine();

        text.AppendLine("Abrechenbare Arbeitszeiten");
        // ToList runs the filter once, so the empty check and the loop see the same entries.
        var arbeitszeiten = snapshot.Arbeitszeiten.Where(x => x.Abrechenbar).ToList();
        if (arbeitszeiten.Count == 0)
        {
            text.AppendLine("-");
        }
        else
        {
            foreach (AuftragsabschlussArbeitszeitSnapshot eintrag in arbeitszeiten)
            {
                // Under de-DE a line reads like "- Montage: 1,50 Std. × 65,00 EUR/Std."; a blank
                // activity falls back to "Arbeitszeit".
                text.Append("- ")
                    .Append(string.IsNullOrWhiteSpace(eintrag.Taetigkeit) ? "Arbeitszeit" : eintrag.Taetigkeit.Trim())
                    .Append(": ")
                    .Append(eintrag.DauerStunden.ToString("N2", kultur))
                    .Append(" Std. × ")
                    .Append(eintrag.VerrechnungssatzStunde.ToString("N2", kultur))
                    .Append(" EUR/Std.");
                // The employee name in parentheses is added only when it is present.
                if (!string.IsNullOrWhiteSpace(eintrag.MitarbeiterName))
                {
                    text.Append(" (").Append(eintrag.MitarbeiterName.Trim()).Append(')');
                }

                text.AppendLine();
            }
        }

        text.AppendLine();
        text.AppendLine("Abrechenbare Materialien");
        var materialien = snapshot.Materialien.Where(x => x.Abrechenbar).ToList();
        if (materialien.Count == 0)
        {
            text.AppendLine("-");
        }
        else
        {
            foreach (AuftragsabschlussMaterialSnapshot material in materialien)
            {
                text.Append("- ");
                if (!string.IsNullOrWhiteSpace(material.Artikelnummer))
                {
                    text.Append('[').Append(material.Artikelnummer.Trim()).Append("] ");
                }

                // The quantity is formatted with N3 and then loses trailing zeros and the
                // separator: 2.5 gives "2,500" and then "2,5"; 3 gives "3,000", then "3," and then
                // "3".
                text.Append(material.Bezeichnung.Trim())
                    .Append(": ")
                    .Append(material.Menge.ToString("N3", kultur).TrimEnd('0').TrimEnd(kultur.NumberFormat.NumberDecimalSeparator.ToCharArray()))
                    .Append(' ')
                    .Append(string.IsNullOrWhiteSpace(material.Einheit) ? "Stück" : material.Einheit.Trim())
                    .Append(" × ")
                    .Append(material.VkPreis.ToString("N2", kultur))
                    .AppendLine(" EUR");
            }
        }

        text.AppendLine();
        // A fixed reminder line always closes the text, whatever the snapshot holds.
        text.AppendLine("Hinweis: Vor Rechnungsstellung steuerliche Behandlung, Versandkosten und Positionen prüfen.");
        return text.ToString().TrimEnd();
    }

    private static void Zeile(StringBuilder text, string bezeichnung, string wert)
    {
        if (!string.IsNullOrWhiteSpace(wert))
        {
            text.Append(bezeichnung).Append(": ").AppendLine(wert.Trim());
        }
    }
}
