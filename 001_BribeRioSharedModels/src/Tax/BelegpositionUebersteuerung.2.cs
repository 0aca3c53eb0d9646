/*
 * Applies and reverts a manual tax-category override on a document line (a Produkt) and returns an
 * OSS audit entry for each change. Uebersteuere validates through
 * PositionSteuerKategorie.PruefeUebersteuerung, saves the pre-override category once in
 * SteuerKategorieOriginalSnapshot, then writes the new category and the override metadata.
 * NimmZurueck restores from that saved value and clears the metadata. IstUebersteuert uses the
 * presence of the saved value as its override marker.
 */
using System;

namespace BribeRio.SharedModels.Tax
{
    public static class BelegpositionUebersteuerung
    {
        public static OssAuditEintrag Uebersteuere(Produkt? position, ProductVatCategory neu, string benutzer, string grund, bool hatRecht, int firmaId, DateTime jetztUtc)
        {
            if (position == null)
                throw new ArgumentNullException(nameof(position));

            var pruefung = PositionSteuerKategorie.PruefeUebersteuerung(
                position.SteuerKategorieEnum, neu, benutzer, grund, hatRecht);
            // A rejected check throws InvalidOperationException with the message "Code: Grund"
            // before anything on the position is changed.
            if (!pruefung.Zulaessig)
                throw new InvalidOperationException($"{pruefung.Code}: {pruefung.Grund}");

            // Only the first override saves the original. A second override keeps it, so reverting
            // returns to the state before any override. A null category is saved as
            // "Unclassified".
            if (string.IsNullOrWhiteSpace(position.SteuerKategorieOriginalSnapshot))
                position.SteuerKategorieOriginalSnapshot = position.SteuerKategorieString ?? "Unclassified";

            position.SteuerKategorieEnum = neu;
            position.SteuerKategorieUebersteuertVon = benutzer;
            position.SteuerKategorieUebersteuertAm = jetztUtc;
            position.SteuerKategorieUebersteuerungsGrund = grund.Trim();

            // altWert is the saved original, so after two overrides the entry shows the first
            // value rather than the intermediate one.
            return OssAuditProtokoll.Eintrag(
                firmaId,
                OssAuditAktion.SteuerentscheidungUebersteuert,
                entitaetsTyp: "Belegposition",
                entitaetsId: Kennung(position),
                zeitpunktUtc: jetztUtc,
                benutzer: benutzer,
                feld: "SteuerKategorieString",
                altWert: position.SteuerKategorieOriginalSnapshot,
                neuWert: position.SteuerKategorieString,
                begruendung: grund.Trim());
        }

        /// <summary>
        /// The permission check comes before the state check, so without the right the call throws
        /// even when nothing is overridden. It returns null and changes nothing when no original is
        /// saved.
        /// </summary>
        public static OssAuditEintrag? NimmZurueck(Produkt? position, string benutzer, bool hatRecht, int firmaId, DateTime jetztUtc)
        {
            if (position == null)
                throw new ArgumentNullException(nameof(position));
            if (!hatRecht)
                throw new InvalidOperationException("OSS_OVERRIDE_NO_PERMISSION");

            var original = position.SteuerKategorieOriginalSnapshot;
            if (string.IsNullOrWhiteSpace(original))
                return null;

            var alt = position.SteuerKategorieString;
            // Restores the string form of the category, whereas Uebersteuere sets the enum.
            position.SteuerKategorieString = original;
            // Clearing the saved value makes IstUebersteuert return false again.
            position.SteuerKategorieOriginalSnapshot = null;
            position.SteuerKategorieUebersteuertVon = null;
            position.SteuerKategorieUebersteuertAm = null;
            position.SteuerKategorieUebersteuerungsGrund = null;

            // Logged with the same action as an override and told apart only by its begruendung
            // text.
            return OssAuditProtokoll.Eintrag(
                firmaId,
                OssAuditAktion.SteuerentscheidungUebersteuert,
                entitaetsTyp: "Belegposition",
                entitaetsId: Kennung(position),
                zeitpunktUtc: jetztUtc,
                benutzer: benutzer,
                feld: "SteuerKategorieString",
                altWert: alt,
                neuWert: original,
                begruendung: "Uebersteuerung zurueckgenommen");
        }

        public static bool IstUebersteuert(Produkt? position)
        {
            // A null position counts as not overridden.
            return !string.IsNullOrWhiteSpace(position?.SteuerKategorieOriginalSnapshot);
        }

        /// <summary>
        /// Uses ArtikelNr first, then DokumentPositionId, then Bezeichnung. Only a null Bezeichnung
        /// falls back to the placeholder text, so an empty one is returned unchanged.
        /// </summary>
        private static string Kennung(Produkt p)
        {
            if (!string.IsNullOrWhiteSpace(p.ArtikelNr))
                return p.ArtikelNr!;
            if (!string.IsNullOrWhiteSpace(p.DokumentPositionId))
                return p.DokumentPositionId!;
            return p.Bezeichnung ?? "(ohne Bezeichnung)";
        }
    }
}
