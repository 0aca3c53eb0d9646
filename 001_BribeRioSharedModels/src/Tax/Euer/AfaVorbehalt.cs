/*
 * Builds German text lines for the AfA proof in three independent ways. Zeile merges the open,
 * valued rules of an AfaRegelwerk across the given dates into one sentence with their sources.
 * Abgangszeile explains disposals whose year slice stayed open when no rule value covers them.
 * Abstandszeile states how far a GWG finding's costs lie below an unconfirmed limit. Each
 * single-line method returns null when there is nothing to report, and the list variants drop
 * those nulls. All numbers are formatted with the shared de-DE culture.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Nachweis der noch nicht amtlich bestätigten Regelwerte, die über die Buchung gewirkt haben.
    /// Der Nachweis entsteht aus demselben <see cref="AfaRegelwerk"/> <b>mit dem Stichtag der Prüfung</b>.
    /// </summary>
    public static class AfaVorbehalt
    {
        /// <summary>
        /// Zeile für den Nachweis. Herkunft belegt: mehrere Quellen werden nebeneinander genannt.
        /// <c>null</c>, wenn kein umstrittener Wert gewirkt hat — ein bestätigter Wert darf nicht
        /// als Vorbehalt erscheinen.
        /// </summary>
        public static string Zeile(AfaRegelwerk regelwerk, IEnumerable<DateTime> stichtage)
        {
            // A null rule set or null date sequence is treated like a case with nothing to report.
            if (regelwerk == null || stichtage == null) return null;
            // Times are cut to the day and then deduplicated, so several timestamps on one day
            // query the rule set only once.
            var tage = stichtage.Select(t => t.Date).Distinct().ToList();
            if (tage.Count == 0) return null;

            // Rules from every date are merged and grouped by RegelId plus GueltigVon in sortable
            // "s" form. A rule version valid on several dates therefore appears once, while two
            // versions with different start dates both stay. Ordinal ordering by RegelId keeps the
            // text stable.
            var offene = tage
                .SelectMany(t => regelwerk.AlleZumStichtag(t))
                .Where(r => r.Stand == AfaRegelStand.Offen && r.HatWert)
                .GroupBy(r => r.RegelId + "|" + r.GueltigVon.ToString("s", CultureInfo.InvariantCulture))
                .Select(g => g.First())
                .OrderBy(r => r.RegelId, StringComparer.Ordinal)
                .ToList();
            // Without any open rule the result is null, not an empty sentence.
            if (offene.Count == 0) return null;

            var zeile = new StringBuilder("Verwendete, noch nicht amtlich bestätigte Werte: ");
            zeile.Append(string.Join("; ", offene.Select(Beschrifte)));
            zeile.Append('.');
            // Blank sources are dropped and duplicates removed ordinally. Two rules citing the
            // same source give a single " Quelle: …".
            var quellen = offene.Select(r => r.Quelle)
                .Where(q => !string.IsNullOrWhiteSpace(q))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (quellen.Count > 0)
            {
                zeile.Append(quellen.Count == 1 ? " Quelle: " : " Quellen: ");
                zeile.Append(string.Join(", ", quellen));
                zeile.Append('.');
            }
            return zeile.ToString();
        }

        /// <summary>
        /// Nachweiszeilen für Abgänge, deren Jahresscheibe im Abgangsjahr offen geblieben ist.
        /// </summary>
        public static IReadOnlyList<string> Abgangszeilen(
            IEnumerable<Anlagenabgang> abgaenge,
            AfaRegelwerk regelwerk)
        {
            if (abgaenge == null) return Array.Empty<string>();
            return abgaenge
                .Where(a => a != null && a.JahresscheibeOffen)
                .Select(a => Abgangszeile(a, regelwerk))
                .Where(z => z != null)
                .Select(z => z)
                .ToList();
        }

        /// <inheritdoc cref="Abgangszeilen"/>
        public static string Abgangszeile(Anlagenabgang abgang, AfaRegelwerk regelwerk)
        {
            if (abgang == null || !abgang.JahresscheibeOffen) return null;
            // A value for AFA-ABGANG-JAHRESSCHEIBE at the rule date derived from the disposal date
            // and the fiscal-year start month suppresses the line. A null rule set never
            // suppresses it.
            if (regelwerk != null
                && regelwerk.WertZumStichtag(
                    "AFA-ABGANG-JAHRESSCHEIBE",
                    AnlagenabgangRechner.AbgangsregelStichtag(
                        abgang.AbgangDatum, abgang.WirtschaftsjahrBeginnMonat))
                    .HasValue)
                return null;
            var z = new StringBuilder();
            // The label prefix is written only when the label is not blank.
            if (!string.IsNullOrWhiteSpace(abgang.Bezeichnung)) z.Append(abgang.Bezeichnung.Trim()).Append(": ");
            z.Append("im Abgangsjahr ").Append(abgang.Wirtschaftsjahr.ToString(De))
                .Append(" wurde keine zeitanteilige Abschreibung angesetzt — dazu ist keine Regel ")
                .Append("hinterlegt (")
                .Append("AFA-ABGANG-JAHRESSCHEIBE")
                .Append("). Der Restbuchwert von ")
                .Append(Geld(abgang.Restbuchwert))
                .Append(" ist deshalb der Wert zu Beginn des Abgangsjahres. Die Gewinnwirkung ")
                .Append("des Abgangsjahres ändert sich dadurch nicht: eine angesetzte ")
                .Append("Jahresscheibe würde den Restbuchwert um denselben Betrag mindern.");
            return z.ToString();
        }

        public static IReadOnlyList<string> Abstandszeilen(IEnumerable<GwgBefund> befunde)
        {
            if (befunde == null) return Array.Empty<string>();
            return befunde
                .Where(b => b != null && b.AbstandZurGrenze.HasValue && b.Grenze.HasValue)
                .Select(Abstandszeile)
                .Where(z => z != null)
                .Select(z => z)
                .ToList();
        }

        public static string Abstandszeile(GwgBefund befund)
        {
            // Both the gap and the limit are needed, so Abstandszeilen filters on the same
            // condition.
            if (befund == null || !befund.AbstandZurGrenze.HasValue || !befund.Grenze.HasValue) return null;
            var z = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(befund.Bezeichnung)) z.Append(befund.Bezeichnung.Trim()).Append(": ");
            z.Append("Anschaffungskosten ").Append(Geld(befund.Anschaffungskosten))
                .Append(" — ").Append(Geld(befund.AbstandZurGrenze.Value))
                .Append(" unter der noch nicht bestätigten Grenze von ")
                .Append(Geld(befund.Grenze.Value))
                .Append('.');
            return z.ToString();
        }

        private static string Beschrifte(AfaRegel regel)
        {
            // Falls back to RegelId when the label is blank.
            var bezeichnung = string.IsNullOrWhiteSpace(regel.Bezeichnung) ? regel.RegelId : regel.Bezeichnung;
            // Zeile only passes rules filtered on HatWert. Examples: Jahre 1 gives "1 Jahr" and
            // 2.5 gives "2,5 Jahre"; Prozent 0.5 gives "0,5 %"; Kennzeichen 0 gives "nein" and 1
            // gives "ja". Any unit not listed is formatted as money, for example 800 gives "800,00
            // €".
            var wert = regel.Einheit switch
            {
                AfaRegelEinheit.Jahre => regel.Wert.Value.ToString("0.##", De) + (regel.Wert.Value == 1m ? " Jahr" : " Jahre"),
                AfaRegelEinheit.Tage => regel.Wert.Value.ToString("0.##", De) + (regel.Wert.Value == 1m ? " Tag" : " Tage"),
                AfaRegelEinheit.Unbekannt => regel.Wert.Value.ToString("0.##", De),
                AfaRegelEinheit.Prozent => regel.Wert.Value.ToString("0.####", De) + " %",
                AfaRegelEinheit.Faktor => regel.Wert.Value.ToString("0.##", De) + "-fach",
                AfaRegelEinheit.Kennzeichen => regel.Wert.Value == 0m ? "nein" : regel.Wert.Value == 1m ? "ja" : regel.Wert.Value.ToString("0.##", De),
                _ => Geld(regel.Wert.Value),
            };
            return bezeichnung + " " + wert;
        }

        /// <summary>
        /// N2 under de-DE uses a dot for thousands and a comma for decimals: 1234.5 gives "1.234,50
        /// €".
        /// </summary>
        private static string Geld(decimal betrag)
            => betrag.ToString("N2", De) + " €";

        /// <summary>
        /// One culture instance is shared by all formatting here, so number output does not depend
        /// on the thread culture.
        /// </summary>
        private static readonly CultureInfo De = new CultureInfo("de-DE");
    }
}
