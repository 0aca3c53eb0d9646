/*
 * Permission code strings for the shipping module, covering the work area and the settings. Every
 * code starts with versand, and most follow the pattern versand.<area>.<action>.
 */
namespace BribeRio.SharedModels.Versand
{
    /// <summary>
    /// Berechtigungscodes des Versandmoduls im <c>versand</c>-Namensraum.
    /// </summary>
    public static class VersandPermissions
    {
        // Arbeitsbereich
        public const string DashboardView = "versand.dashboard.view";
        public const string ShipmentsView = "versand.shipments.view";
        public const string ShipmentsCreate = "versand.shipments.create";
        public const string ShipmentsEdit = "versand.shipments.edit";
        public const string ShipmentsDelete = "versand.shipments.delete";
        public const string LabelsCreate = "versand.labels.create";
        public const string LabelsCancel = "versand.labels.cancel";
        public const string LabelsPrint = "versand.labels.print";
        /// <summary>
        /// Here the area segment repeats versand, which gives versand.versand.abschliessen.
        /// </summary>
        public const string VersandAbschliessen = "versand.versand.abschliessen";
        public const string TrackingView = "versand.tracking.view";
        public const string ZollView = "versand.zoll.view";
        public const string ZollEdit = "versand.zoll.edit";
        public const string KostenView = "versand.kosten.view";
        public const string KostenEdit = "versand.kosten.edit";
        /// <summary>
        /// Massenverarbeitung and ScanStation have no action segment, and ScanStation uses an
        /// underscore instead of a dot.
        /// </summary>
        public const string Massenverarbeitung = "versand.massenverarbeitung";
        public const string ScanStation = "versand.scan_station";
        /// <summary>
        /// The four settings codes share versand.einstellungen and then add one segment naming the
        /// settings area.
        /// </summary>
        public const string EinstellungenCarrier = "versand.einstellungen.carrier";
        public const string EinstellungenRegeln = "versand.einstellungen.regeln";
        public const string EinstellungenDrucker = "versand.einstellungen.drucker";
        public const string EinstellungenVerpackung = "versand.einstellungen.verpackung";
        public const string ReportsView = "versand.reports.view";
        public const string AuditView = "versand.audit.view";
    }
}
