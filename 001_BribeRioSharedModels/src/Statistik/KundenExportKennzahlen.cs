/*
 * Builds one set of export figures per requested customer from a sequence of documents in a single
 * pass. Berechne first seeds a dictionary with an empty entry for each distinct customer id. It
 * then skips documents of another company, of unknown customers or in draft status, and adds the
 * signed net and gross amounts of the rest. Only documents not cancelled, by flag or by status
 * text, reach the counts and the newest-document tracking, which compares date first and ID
 * second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BribeRio.SharedModels.Enums;


namespace BribeRio.SharedModels.Statistik
{
    /// <summary>
    /// Aggregate pro Kunde für den Export der Dokumentübersicht. Entwürfe zählen nicht,
    /// stornierte Belege nur im Umsatz.
    /// </summary>
    public sealed class KundenExportKennzahlen
    {
        public decimal UmsatzNetto { get; private set; }

        public decimal UmsatzBrutto { get; private set; }

        public int AnzahlDokumente { get; private set; }

        public int AnzahlSonstigeDokumente { get; private set; }

        public IReadOnlyDictionary<DokumentArt, int> AnzahlJeArt => _anzahlJeArt;

        public DateTime? LetztesDokumentDatum { get; private set; }

        public string LetzteDokumentnummer { get; private set; } = "";

        public string LetzterDokumenttyp { get; private set; } = "";

        /// <summary>
        /// ID of the document currently held as newest, used only to break ties between documents
        /// with the same Datum.
        /// </summary>
        private int _letzteId;

        private readonly Dictionary<DokumentArt, int> _anzahlJeArt = new();

        public static IReadOnlyDictionary<int, KundenExportKennzahlen> Berechne(
            IEnumerable<Dokument> dokumente,
            int firmaId,
            IEnumerable<int> kundenIds)
        {
            // Distinct keeps ToDictionary from throwing on repeated ids. Every requested customer
            // gets an entry even without matching documents, so its amounts and counts stay zero
            // and its last-document strings stay empty.
            Dictionary<int, KundenExportKennzahlen> ergebnis = kundenIds
                .Distinct()
                .ToDictionary(id => id, _ => new KundenExportKennzahlen());

            foreach (Dokument d in dokumente)
            {
                if (d.FirmaID != firmaId)
                    continue;
                if (d.KundeId is not { } kid || !ergebnis.TryGetValue(kid, out KundenExportKennzahlen? kz))
                    continue;
                // The status is trimmed and compared ignoring case, so " entwurf " is also a
                // draft; a null status is not a draft.
                if (string.Equals(d.DokumentStatus?.Trim(), "Entwurf", StringComparison.OrdinalIgnoreCase))
                    continue;

                StatistikKlassifikation klassifikation = StatistikRegeln.Klassifiziere(d.DokumentTyp);
                int vorzeichen = StatistikRegeln.StatistikVorzeichenFuerBeleg(d, klassifikation);

                // Revenue is added before the cancellation check, so cancelled documents still
                // change the totals, with whatever sign StatistikVorzeichenFuerBeleg returns.
                kz.UmsatzNetto += vorzeichen * d.Netto;
                kz.UmsatzBrutto += vorzeichen * d.Brutto;

                bool zaehltAlsDokument =
                    !d.Storniert
                    && !string.Equals(d.DokumentStatus?.Trim(), "Storniert", StringComparison.OrdinalIgnoreCase);
                if (!zaehltAlsDokument)
                    continue;

                kz.AnzahlDokumente++;
                // AnzahlDokumente always equals the sum of AnzahlJeArt plus
                // AnzahlSonstigeDokumente, because each counted document lands in exactly one of
                // the two.
                if (StatistikRegeln.TryParseDokumentArt(d.DokumentTyp, out DokumentArt dokumentArt))
                    kz._anzahlJeArt[dokumentArt] = kz._anzahlJeArt.GetValueOrDefault(dokumentArt) + 1;
                else
                    kz.AnzahlSonstigeDokumente++;

                // The null check comes first so the first counted document always wins. For two
                // documents on the same date with IDs 7 and 12, ID 12 ends up as newest whatever
                // the input order.
                bool istNeueste =
                    kz.LetztesDokumentDatum == null
                    || d.Datum > kz.LetztesDokumentDatum
                    || (d.Datum == kz.LetztesDokumentDatum && d.ID > kz._letzteId);
                if (!istNeueste)
                    continue;

                kz._letzteId = d.ID;
                kz.LetzteDokumentnummer = d.Nr.ToString(CultureInfo.InvariantCulture);
                kz.LetztesDokumentDatum = d.Datum;
                kz.LetzterDokumenttyp = d.DokumentTyp?.Trim() ?? "";
            }

            return ergebnis;
        }
    }
}
