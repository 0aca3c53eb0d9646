using System.Collections.Generic;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Die Kern-Bereiche der Aktivitäts-Verlauf-Matrix – als Konstanten
    /// geteilt zwischen Desktop und Mobil, damit beide dieselben Filter-Namen
    /// anzeigen.
    /// </summary>
    public static class AktivitaetsBereich
    {
        public const string Kunden = "Kunden";
        public const string Produkte = "Produkte";
        public const string Dokumente = "Dokumente";
        public const string Lieferanten = "Lieferanten";
        public const string Eingangsbuch = "Eingangsbuch";
        public const string Lagerbestand = "Lagerbestand";
        public const string Arbeitsberichte = "Arbeitsberichte";

        /// <summary>Ordnet einen Tabellennamen (z.B. „Kunden" oder
        /// „Lagerbewegungen") einem der sichtbaren Bereiche zu – oder null,
        /// wenn dieser Bereich hier bewusst nicht mitzählt.</summary>
        public static string? AusTabelle(string tabelle)
        {
            // A null name is treated as empty, and case and surrounding spaces are ignored using
            // invariant culture, so " Kunden " and "KUNDEN" both map to Kunden. Two spellings of
            // the inbound book and three stock table names each collapse into one area.
            return (tabelle ?? "").Trim().ToLowerInvariant() switch
            {
                "kunden" => Kunden,
                "produkte" => Produkte,
                "dokumente" => Dokumente,
                "lieferanten" => Lieferanten,
                "eingangbuch" or "eingangsbuch" => Eingangsbuch,
                "lagerbestand" or "lagerbestaende" or "lagerbewegungen" => Lagerbestand,
                "arbeitsberichte" => Arbeitsberichte,
                _ => null
            };
        }

        /// <summary>Dieselbe Zuordnung, aber von der EntityType-Kurzform
        /// (wie sie in einem Log-Eintrag steht) aus – praktisch nur das
        /// Nötigste, der Rest braucht es nicht.</summary>
        public static string? AusEntityType(string entityType)
        {
            // Only four areas can come from an entity type; Eingangsbuch, Lagerbestand and
            // Arbeitsberichte always give null here.
            return (entityType ?? "").Trim().ToLowerInvariant() switch
            {
                "kunde" or "kunden" => Kunden,
                "produkt" or "artikel" or "produkte" => Produkte,
                "beleg" or "dokument" or "dokumente" => Dokumente,
                "lieferant" or "lieferanten" => Lieferanten,
                _ => null
            };
        }

        /// <summary>
        /// Lists every area constant; a new area must be added here as well.
        /// </summary>
        public static readonly IReadOnlyList<string> Alle = new[]
        {
            Kunden, Produkte, Dokumente, Lieferanten,
            Eingangsbuch, Lagerbestand, Arbeitsberichte
        };
    }

    /// <summary>
    /// Die Kern-Aktionen, auf die rohe Aktionswerte (wie ein Trigger sie
    /// schreibt: „INSERT“, „UPDATE“, „DELETE“) heruntergebrochen werden –
    /// alle anderen Werte ergeben null.
    /// </summary>
    public static class AktivitaetsAktion
    {
        public static AktivitaetsArt? AusText(string aktion)
        {
            // Null or unknown values give null rather than an exception.
            return (aktion ?? "").Trim().ToUpperInvariant() switch
            {
                "INSERT" => AktivitaetsArt.Angelegt,
                "UPDATE" => AktivitaetsArt.Geaendert,
                "DELETE" => AktivitaetsArt.Geloescht,
                _ => null
            };
        }
    }
}
