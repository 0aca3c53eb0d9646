namespace BribeRio.SharedModels.Dokumente
{
    /// <summary>
    /// Die eine Rechnung zu einer eBay-Bestellung — die geteilte Zuordnungsregel.
    /// </summary>
    public static class RechnungZurBestellung
    {
        private const string RechnungTyp = "Rechnung";

        /// <summary>
        /// Wählt unter den Belegen eines Bestands die Rechnung zu EINER Bestellung:
        /// zuerst die Kennung, die Nummer nur als Rückfall; nicht stornierte Belege vor
        /// stornierten, jüngere vor älteren.
        /// </summary>
        /// <returns>Der bindende Beleg, oder <c>null</c> wenn keiner passt.</returns>
        public static Dokument Waehle(IEnumerable<Dokument> kandidaten, int ebayBestellungId, string bestellNr)
        {
            // A null order number is treated as empty.
            var nummer = (bestellNr ?? "").Trim();
            // At least a positive ID or a non-blank number is needed, otherwise there is no match.
            if (kandidaten == null || (ebayBestellungId <= 0 && nummer.Length == 0))
            {
                return null;
            }

            bool PasstKennung(Dokument d) => ebayBestellungId > 0 && d.EbayOrderID == ebayBestellungId;
            bool PasstNummer(Dokument d) => nummer.Length > 0
                && string.Equals((d.OrderNumber ?? "").Trim(), nummer, StringComparison.OrdinalIgnoreCase);

            // Any Storniert value other than false ranks as cancelled. The highest ID is taken as
            // the newest.
            return kandidaten
                .Where(d => d != null && IstRechnung(d) && (PasstKennung(d) || PasstNummer(d)))
                // 1. bindender Schlüssel vor weicher Nummer · 2. lebender vor stornierter · 3. jüngster.
                .OrderBy(d => PasstKennung(d) ? 0 : 1)
                .ThenBy(d => d.Storniert != false ? 1 : 0)
                .ThenByDescending(d => d.ID)
                .FirstOrDefault();
        }

        /// <summary>Ist der Beleg eine Rechnung? Nach dem Dokumenttyp, ohne ihn nach dem Titel.</summary>
        public static bool IstRechnung(Dokument beleg)
        {
            // A non-blank document type decides alone. The title is checked only when the type is
            // blank. Both are trimmed and compared ignoring case.
            var typ = (beleg.DokumentTyp ?? "").Trim();
            return typ.Length > 0
                ? string.Equals(typ, RechnungTyp, StringComparison.OrdinalIgnoreCase)
                : string.Equals((beleg.Titel ?? "").Trim(), RechnungTyp, StringComparison.OrdinalIgnoreCase);
        }
    }
}
