using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.EnumExtensions;

namespace BribeRio.SharedModels.Services
{
    /// <summary>Ein Folgebeleg, der auf den Auftrag verweist.</summary>
    public sealed record AuftragStornoFolgebeleg(
        AuftragStornoFolgeArt Art,
        string BelegTyp,
        int Nummer,
        DateTime Datum,
        bool IstStorniert);

    /// <summary>
    /// Ergebnis der Prüfung vor dem Storno eines Auftrags: alle Folgebelege
    /// und die davon noch nicht stornierten.
    /// </summary>
    public sealed record AuftragStornoBefund(
        IReadOnlyList<AuftragStornoFolgebeleg> Folgebelege,
        IReadOnlyList<AuftragStornoFolgebeleg> OffeneFolgebelege)
    {
        /// <summary>Befund ohne Folgebelege.</summary>
        public static AuftragStornoBefund Leer { get; } = new(
            Array.Empty<AuftragStornoFolgebeleg>(),
            Array.Empty<AuftragStornoFolgebeleg>());

        /// <summary>
        /// Liegt mindestens ein nicht stornierter Folgebeleg vor, ist eine Warnung angebracht.
        /// </summary>
        public bool BrauchtWarnung => OffeneFolgebelege.Count > 0;
        
        /// <summary>
        /// Es gibt noch mindestens eine offene Lieferung.
        /// </summary>
        public bool HatOffeneLieferung => OffeneFolgebelege.Any(beleg => beleg.Art == AuftragStornoFolgeArt.Lieferung);
        
        /// <summary>
        /// Es gibt noch mindestens eine offene Abrechnung zu diesem Auftrag.
        /// </summary>
        public bool HatOffeneAbrechnung => OffeneFolgebelege.Any(beleg => beleg.Art == AuftragStornoFolgeArt.Abrechnung);
    }

    /// <summary>
    /// Prüft vor dem Storno eines Auftrags, welche Folgebelege noch auf ihn verweisen.
    /// Arbeitet auf einer bereits gelesenen Liste verknüpfter Dokumente, ohne Datenbankzugriff.
    /// </summary>
    public static class AuftragStornoPruefer
    {
        /// <summary>
        /// Wertet die bereits gelesenen verknüpften Dokumente aus. Belege einer anderen
        /// Firma, der Auftrag selbst und doppelte IDs werden übergangen. Der Typ wird
        /// getrimmt übernommen.
        /// </summary>
        public static AuftragStornoBefund Pruefe(Dokument? auftrag, IReadOnlyCollection<Dokument>? verknuepfte)
        {
            // A null order and a null or empty list all return the shared Leer instance.
            if (auftrag == null || verknuepfte == null || verknuepfte.Count == 0)
                return AuftragStornoBefund.Leer;

            // Seeding with the order's own ID makes the duplicate check skip the order itself.
            var sichtbare = new HashSet<int> { auftrag.ID };
            var folgebelege = new List<AuftragStornoFolgebeleg>();

            // A FirmaID of zero or less on either side does not filter. The firm check runs before
            // deduplication, so a skipped document never claims an ID. Documents with an ID of
            // zero or less are never deduplicated and are always kept.
            foreach (var d in verknuepfte)
            {
                if (d == null)
                    continue;

                // Belege einer anderen Firma zählen nicht
                if (auftrag.FirmaID > 0 && d.FirmaID > 0 && auftrag.FirmaID != d.FirmaID)
                    continue;

                // Jeder Beleg nur einmal, der Auftrag selbst gar nicht
                if (d.ID > 0 && !sichtbare.Add(d.ID))
                    continue;

                // The kind is derived from the raw type, which ArtVon trims itself. The stored
                // type keeps its case. The cancelled flag is taken as is.
                folgebelege.Add(new AuftragStornoFolgebeleg(
                    ArtVon(d.DokumentTyp), (d.DokumentTyp ?? string.Empty).Trim(), d.Nr, d.Datum, d.Storniert));
            }

            // When every entry was filtered out, the result is Leer as well.
            if (folgebelege.Count == 0)
                return AuftragStornoBefund.Leer;

            // Sorts by the numeric value of Art, then date, then number. OrderBy is stable, so
            // ties keep input order.
            var alle = folgebelege
                .OrderBy(beleg => (int)beleg.Art)
                .ThenBy(beleg => beleg.Datum)
                .ThenBy(beleg => beleg.Nummer)
                .ToArray();

            // Filtering the sorted array keeps the same order and the same instances as in alle.
            var offene = alle.Where(beleg => !beleg.IstStorniert).ToArray();
            return new AuftragStornoBefund(alle, offene);
        }

        /// <summary>
        /// Zuordnung des Dokumenttyps zur groben Folgeart.
        /// </summary>
        private static AuftragStornoFolgeArt ArtVon(string? dokumentTyp)
        {
            // This is the same trim as for the stored BelegTyp, so the kind and the shown type
            // agree.
            var typ = (dokumentTyp ?? string.Empty).Trim();

            if (typ.Length == 0)
                return AuftragStornoFolgeArt.Sonstiges;

            // Only an exact description or name matches, case ignored. Spelling variants fall
            // through to Sonstiges.
            if (Passt(typ, DokumentArt.Lieferschein) || Passt(typ, DokumentArt.Packliste))
                return AuftragStornoFolgeArt.Lieferung;

            // Corrections, credit notes and cancellation invoices also count as billing, and they
            // stay open unless flagged as cancelled.
            if (Passt(typ, DokumentArt.Rechnung) || Passt(typ, DokumentArt.ProformaRechnung)
                || Passt(typ, DokumentArt.Abschlagsrechnung) || Passt(typ, DokumentArt.Schlussrechnung)
                || Passt(typ, DokumentArt.Handelsrechnung) || Passt(typ, DokumentArt.Rechnungskorrektur)
                || Passt(typ, DokumentArt.Gutschrift) || Passt(typ, DokumentArt.Stornorechnung))
                return AuftragStornoFolgeArt.Abrechnung;

            if (Passt(typ, DokumentArt.Bestellung))
                return AuftragStornoFolgeArt.Beschaffung;

            if (Passt(typ, DokumentArt.Auftragsbestaetigung))
                return AuftragStornoFolgeArt.Bestaetigung;

            // Types not listed above, for example Angebot or Schreiben, land here.
            return AuftragStornoFolgeArt.Sonstiges;
        }

        /// <summary>
        /// Vergleicht den Typ mit Beschreibung und Namen der Belegart.
        /// </summary>
        private static bool Passt(string typ, DokumentArt art)
            => string.Equals(typ, art.GetDescription(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(typ, art.ToString(), StringComparison.OrdinalIgnoreCase);
    }
}
