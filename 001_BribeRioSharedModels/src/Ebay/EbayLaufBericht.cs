/*
 * Collects the figures of one eBay run and renders them through AlsText as a multi-line German
 * plain-text report. The metric and quota objects are optional. When they are missing or unknown,
 * the report prints fallback text instead.
 */
using System;
using System.Text;

namespace BribeRio.SharedModels.Ebay
{
    /// <summary>
    /// Was bei einem eBay-Durchgang geschehen ist.
    /// </summary>
    public sealed class EbayLaufBericht
    {
        /// <summary>
        /// Defaults to the local time at which the report object is created, not the time any
        /// request was made.
        /// </summary>
        public DateTime Beginn { get; set; } = DateTime.Now;
        public TimeSpan Dauer { get; set; }
        public bool Vollstaendig { get; set; }
        public string Abbruchgrund { get; set; } = "";

        public EbayLaufMetrik Metrik { get; set; }
        public EbayApiQuotaInfo KontingentVorher { get; set; }
        public EbayApiQuotaInfo KontingentNachher { get; set; }

        /// <summary>Begründung des gewählten Anfragebudgets.</summary>
        public string BudgetBegruendung { get; set; } = "";

        public int AngeboteEmpfangen { get; set; }
        public int NeueAngebote { get; set; }
        public int AktualisierteAngebote { get; set; }
        public int Preisaenderungen { get; set; }
        public int InaktivGesetzt { get; set; }
        public int VonEbayBeendet { get; set; }
        public int Produktgruppen { get; set; }
        public int Deals { get; set; }
        public int DealsMitHoherSicherheit { get; set; }
        public int UnsichereTreffer { get; set; }
        /// <summary>
        /// Anzahl der Meldungen — von den Produktgruppen getrennt gezählt.
        /// </summary>
        public int Alerts { get; set; }

        /// <summary>
        /// Der Lauf als Klartext.
        /// </summary>
        public string AlsText()
        {
            var sb = new StringBuilder();
            // Dauer is formatted as minutes and seconds. When Vollstaendig is false, the header
            // shows Abbruchgrund in parentheses.
            sb.AppendLine($"Crawl vom {Beginn:dd.MM.yyyy HH:mm}, Dauer {Dauer:mm\\:ss}"
                          + (Vollstaendig ? ", vollständig" : ", UNVOLLSTÄNDIG (" + Abbruchgrund + ")"));
            sb.AppendLine("API      : " + (Metrik?.KurzText ?? "keine Zählung"));
            // The quota line needs a known before-value. The after-value is appended only when it
            // is known too, and the limit always comes from the before-quota.
            if (KontingentVorher?.IstBekannt == true)
                sb.AppendLine($"Kontingent: vorher {KontingentVorher.Verbleibend:N0}"
                              + (KontingentNachher?.IstBekannt == true ? $", nachher {KontingentNachher.Verbleibend:N0}" : "")
                              + $" von {KontingentVorher.Limit:N0}");
            else
                sb.AppendLine("Kontingent: unbekannt (Developer Analytics nicht verfügbar)");
            if (!string.IsNullOrWhiteSpace(BudgetBegruendung))
                sb.AppendLine("Budget   : " + BudgetBegruendung);
            sb.AppendLine($"Bestand  : {AngeboteEmpfangen} empfangen, {NeueAngebote} neu, "
                          + $"{AktualisierteAngebote} aktualisiert, {Preisaenderungen} Preisänderungen");
            sb.AppendLine($"Lifecycle: {InaktivGesetzt} nicht mehr beobachtet, {VonEbayBeendet} von eBay beendet");
            sb.AppendLine($"Ergebnis : {Produktgruppen} Gruppen, {Deals} Deals "
                          + $"({DealsMitHoherSicherheit} davon sicher, {UnsichereTreffer} unsicher), "
                          + $"{Alerts} Meldungen");
            // TrimEnd drops the line break added by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }
}
