using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.EInvoicing;
using System.Buffers;

namespace BribeRio.SharedModels.Mahnwesen
{
    /// <summary>Eine wirksam gewordene Zahlung zu ihrem Kalendertag.</summary>
    public readonly record struct DatierteZahlung(DateTime Tag, decimal Betrag)
    {
        /// <summary>
        /// Macht aus Zahlungszeilen datierte Beträge, nach Tag sortiert; leere Zeilen, Nullbeträge
        /// und Rechnungskorrekturen bleiben weg. Die Summe der Beträge ohne brauchbares Datum
        /// kommt als <paramref name="undatiert"/> heraus.
        ///
        /// <para><paramref name="zone"/> fehlt: lokale Zeitzone des Hosts.</para>
        /// </summary>
        public static IReadOnlyList<DatierteZahlung> AusZeilen(
            IEnumerable<ZahlungseingangModel> zeilen, out decimal undatiert, TimeZoneInfo? zone = null)
        {
            undatiert = 0m;
            List<DatierteZahlung> je = new();
            foreach (ZahlungseingangModel z in zeilen ?? Enumerable.Empty<ZahlungseingangModel>())
            {
                // Null rows and zero amounts are skipped. Negative amounts are kept and counted
                // like any other.
                if (z is null || z.Betrag == 0m) continue;
                // Rechnungskorrekturen zählen nicht als Zahlung.
                if (string.Equals(z.Zahlungsart, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase)) continue;

                // The date is checked both on the raw timestamp and on the converted calendar day.
                // Failing either check moves the amount into undatiert instead of the list.
                DateTime? tag = BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(z.Zahlungsdatum) ? Kalendertag(z.Zahlungsdatum, zone) : null;

                if (tag is null || !BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(tag))
                {
                    undatiert += z.Betrag;
                    continue;
                }
                je.Add(new DatierteZahlung(tag.Value, z.Betrag));
            }
            // OrderBy is stable, so payments on the same day keep their input order.
            return je.OrderBy(z => z.Tag).ToList();
        }

        /// <summary>Kalendertag eines Zeitstempels; UTC-Zeiten werden in die Zone umgerechnet.</summary>
        public static DateTime Kalendertag(DateTime zeitpunkt, TimeZoneInfo? zone = null)
        {
            // Only DateTimeKind.Utc is converted. Local and Unspecified values are taken as
            // already being on the calendar day they show.
            DateTime ortsnah = zeitpunkt.Kind == DateTimeKind.Utc
                ? TimeZoneInfo.ConvertTimeFromUtc(zeitpunkt, zone ?? TimeZoneInfo.Local)
                : zeitpunkt;
            return ortsnah.Date;
        }
    }
}
