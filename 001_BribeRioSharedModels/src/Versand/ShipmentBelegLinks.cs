using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Versand
{
    /// <summary>
    /// Ein primär verknüpfter Beleg (Auftrag / Lieferschein / Rechnung).
    /// Wird per shipment.document_id geladen — ohne Pakete oder legacy-Logik.
    /// </summary>
    public sealed class VerknuepfterBeleg
    {
        /// <summary>
        /// The properties are init-only, so an entry is fixed once it is built.
        /// </summary>
        public int DokumentId { get; init; }

        /// <summary>Anzeige-Typ: "Auftrag", "Lieferschein" oder "Rechnung".</summary>
        public string DokumentTyp { get; init; } = "";

        public int Nr { get; init; }
        public DateTime Datum { get; init; }
        public string StatusText { get; init; } = "";
        public decimal Brutto { get; init; }
        public BelegKategorie Kategorie { get; init; }

        /// <summary>
        /// For example, "Rechnung 1042". Nr is shown without padding.
        /// </summary>
        public string Anzeige => $"{DokumentTyp} {Nr}";
    }

    /// <summary>
    /// Auftrag / Lieferschein / Rechnung für ein Sendungs-Dokumentenpanel.
    ///
    /// Erkennung pro Typ:
    /// 1) <b>Primär:</b> <c>dokument.id == shipment.document_id</c> — sonst nicht zugeordnet.
    /// 2) <b>Fallback</b> (kein Dokument am Shipment): Quell-Auftrag = SalesOrder-Container;
    ///    passender Lieferschein/Rechnung = gleicher <c>sender</c> und MPN via <c>VORGANG_PRODUKT</c>.
    /// Paket-Titel (z.B. DHL track_no) dienen nur der <b>Anzeige erkannter Belege</b>.
    /// </summary>
    public sealed class ShipmentBelegLinks
    {
        /// <summary>
        /// The lists are get-only and never null. Callers fill them rather than replacing them.
        /// </summary>
        public List<VerknuepfterBeleg> Auftraege { get; } = new();
        public List<VerknuepfterBeleg> Lieferscheine { get; } = new();
        public List<VerknuepfterBeleg> Rechnungen { get; } = new();

        /// <summary>True wenn ein FallbackHinweis gesetzt ist, also Lieferschein oder Rechnung
        /// nicht via shipment.document_id verknüpft, sondern heuristisch erkannt wurden.</summary>
        public bool HatFallback => !string.IsNullOrWhiteSpace(FallbackHinweis);

        /// <summary>Kurzer Hinweistext zur heuristischen Erkennung. Null wenn nicht anwendbar.</summary>
        public string? FallbackHinweis { get; set; }

        /// <summary>
        /// False only when all three lists are empty. FallbackHinweis is not checked.
        /// </summary>
        public bool HasAny => (Auftraege.Count + Lieferscheine.Count + Rechnungen.Count) > 0;
    }
}
