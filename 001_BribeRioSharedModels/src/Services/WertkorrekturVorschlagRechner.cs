/*
 * Turns corrected unit prices into correction lines for invoice positions. Original lines are
 * indexed by position id, and each input line is checked against its original's effective price
 * (the unit price less its discount, net or gross depending on the mode), the chosen direction and
 * the quantity. Inputs that pass go to Preiskorrektur.Berechne. Effective results become
 * proposals, while rejected inputs add a note to the result. The percentage helpers derive
 * corrected prices from a discount and the reverse, so WendeProzentAn can feed its lines straight
 * into Erzeuge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Berechnet aus einem neuen <b>richtigen Einzelpreis</b> (netto oder brutto) die
    /// Korrektur-Zeilen je Position, ausgehend vom ursprünglichen Preis abzüglich Rabatt.
    /// Reine Berechnung, keine GUI.
    /// </summary>
    public static class WertkorrekturVorschlagRechner
    {
        public static WertkorrekturErgebnis Erzeuge(
            IReadOnlyList<WertkorrekturOriginalZeile> originale,
            IReadOnlyList<WertkorrekturEingabeZeile> eingaben,
            bool bruttoModus,
            KorrekturRichtung richtung = KorrekturRichtung.Mindernd,
            Func<string, string> belegtext = null)
        {
            bool erhoehend = richtung == KorrekturRichtung.Erhoehend;
            List<WertkorrekturZeilenVorschlag> vorschlaege = new List<WertkorrekturZeilenVorschlag>();
            List<string> hinweise = new List<string>();

            // Je Position zählt die erste Originalzeile.
            Dictionary<string, WertkorrekturOriginalZeile> altpreis = (originale ?? Array.Empty<WertkorrekturOriginalZeile>())
                .Where(o => o != null && !string.IsNullOrWhiteSpace(o.PositionId))
                .GroupBy(o => o.PositionId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            foreach (WertkorrekturEingabeZeile e in eingaben ?? Array.Empty<WertkorrekturEingabeZeile>())
            {
                // Input lines without a price, without a position id, or with no matching original
                // are skipped silently and add no note.
                if (e == null || !e.RichtigerEinzelpreis.HasValue || e.PositionId == null
                    || !altpreis.TryGetValue(e.PositionId, out WertkorrekturOriginalZeile original))
                {
                    continue;
                }

                decimal richtigerPreis = e.RichtigerEinzelpreis.Value;
                if (richtigerPreis < 0m)
                {
                    hinweise.Add("Position " + original.Bezeichnung + ": ein negativer Preis ist keine gültige Eingabe.");
                    continue;
                }

                // The effective old price in the active mode, for example net 100 with a 10%
                // discount gives 100 × 0.9 = 90.
                decimal aktuell = (bruttoModus ? original.EinzelpreisBrutto : original.EinzelpreisNetto)
                    * (1m - original.RabattProzent / 100m);

                // In reducing mode a higher price is rejected, and in increasing mode a lower one
                // is rejected. A price equal to the old one passes both checks and is left to
                // Preiskorrektur to judge.
                if (!erhoehend && richtigerPreis > aktuell)
                {
                    hinweise.Add($"Position {original.Bezeichnung}: der richtige Preis liegt ÜBER dem ursprünglichen "
                        + $"({Format(richtigerPreis)} statt {Format(aktuell)}). Das ist keine Minderung — "
                        + "bitte die Korrekturart 'Betrag nachberechnen' verwenden.");
                    continue;
                }
                if (erhoehend && richtigerPreis < aktuell)
                {
                    hinweise.Add($"Position {original.Bezeichnung}: der richtige Preis liegt UNTER dem ursprünglichen "
                        + $"({Format(richtigerPreis)} statt {Format(aktuell)}). Das ist keine Nachberechnung — "
                        + "bitte die Korrekturart 'Rechnungsbetrag mindern' verwenden.");
                    continue;
                }

                // A missing affected quantity means the full original quantity. Any value must lie
                // in (0, original quantity], so for an original of 5, a quantity of 0 or 6 is
                // rejected.
                decimal menge = e.BetroffeneMenge ?? original.Menge;
                if (menge <= 0m || menge > original.Menge)
                {
                    hinweise.Add($"Position {original.Bezeichnung}: die betroffene Menge muss zwischen 0 und {original.Menge:0.##} liegen.");
                    continue;
                }

                // Only the fields for the active mode carry values. The other original price is 0
                // and the other new price is null, with BruttoPreismodus telling the calculation
                // which side to use.
                PreiskorrekturEingabe eingabe = new PreiskorrekturEingabe
                {
                    UrspruenglicherEinzelpreisNetto = bruttoModus ? 0m : aktuell,
                    UrspruenglicherEinzelpreisBrutto = bruttoModus ? aktuell : 0m,
                    NeuerEinzelpreisNetto = bruttoModus ? (decimal?)null : richtigerPreis,
                    NeuerEinzelpreisBrutto = bruttoModus ? richtigerPreis : (decimal?)null,
                    BetroffeneMenge = menge,
                    UmsatzsteuerProzent = original.UmsatzsteuerProzent,
                    BruttoPreismodus = bruttoModus
                };

                Preiskorrekturposition position = Preiskorrektur.Berechne(eingabe);
                // Results that Preiskorrektur marks as not effective are dropped without any note.
                if (position.IstWirksam)
                {
                    vorschlaege.Add(new WertkorrekturZeilenVorschlag(
                        original.PositionId,
                        original.Bezeichnung + " — " + position.Beschreibung(belegtext),
                        position.Menge,
                        position.EinzelpreisDeltaNetto,
                        position.EinzelpreisDeltaBrutto,
                        original.UmsatzsteuerProzent,
                        position.SummeNetto,
                        position.SummeBrutto,
                        original.ArtikelNr,
                        original.Einheit));
                }
            }

            // Totals cover proposals only, so rejected or ineffective inputs add nothing, and an
            // empty list gives 0 for both.
            return new WertkorrekturErgebnis(
                vorschlaege,
                hinweise,
                vorschlaege.Sum(z => z.SummeNetto),
                vorschlaege.Sum(z => z.SummeBrutto));
        }

        /// <summary>
        /// Formats amounts in notes the same way KorrekturBelegtexte formats them for document
        /// texts.
        /// </summary>
        private static string Format(decimal wert)
        {
            return KorrekturBelegtexte.Preis(wert);
        }

        /// <summary>
        /// Rechnet alle positiven, nicht als Minuszeile geführten Positionen auf einen
        /// Nachlass (%) um und liefert je Position den neuen richtigen Einzelpreis.
        /// Liefert null, wenn der Prozentsatz ausserhalb (0, 100] liegt.
        /// </summary>
        public static IReadOnlyList<WertkorrekturEingabeZeile> WendeProzentAn(
            IReadOnlyList<WertkorrekturOriginalZeile> originale,
            decimal prozent,
            bool bruttoModus)
        {
            // The percentage must lie in (0, 100], and 100% gives a price of 0.
            if (prozent <= 0m || prozent > 100m) return null;
            decimal faktor = 1m - prozent / 100m;
            // Lines with a non-positive effective price or quantity, and lines that
            // KorrekturMinuszeile.Ist identifies, get no entry. Example: effective price 90 at 20%
            // gives 90 × 0.8 = 72, rounded by RundePreis. The affected quantity stays null, so
            // Erzeuge uses the full quantity.
            return (originale ?? Array.Empty<WertkorrekturOriginalZeile>())
                .Where(o => o != null && !string.IsNullOrWhiteSpace(o.PositionId))
                .Select(o => (o, aktuell: (bruttoModus ? o.EinzelpreisBrutto : o.EinzelpreisNetto)
                    * (1m - o.RabattProzent / 100m)))
                .Where(t => t.aktuell > 0m && t.o.Menge > 0m
                    && !KorrekturMinuszeile.Ist(t.o.Menge, t.o.EinzelpreisNetto, t.o.EinzelpreisBrutto))
                .Select(t =>
                {
                    decimal preis = Preisgenauigkeit.RundePreis(t.aktuell * faktor);
                    return new WertkorrekturEingabeZeile(t.o.PositionId, preis, null);
                })
                .ToList();
        }

        /// <summary>
        /// Liefert den richtigen Einzelpreis, der sich aus einem Nachlass (%) auf den
        /// effektiven Altpreis ergibt; null, wenn der Prozentsatz ausserhalb (0, 100] liegt.
        /// </summary>
        public static decimal? PreisAusNachlass(decimal effektiverAltpreis, decimal prozent)
        {
            if (prozent <= 0m || prozent > 100m) return null;
            // Example: old price 90 at 25% gives RundePreis(67.5).
            return Preisgenauigkeit.RundePreis(effektiverAltpreis * (1m - prozent / 100m));
        }

        /// <summary>
        /// Liefert den Nachlass-Prozentsatz, der sich aus einem richtigen Einzelpreis
        /// ergibt; <c>null</c>, wenn kein Preis vorliegt, der Altpreis nicht positiv ist
        /// oder der Preis ausserhalb von 0 bis Altpreis liegt.
        /// </summary>
        public static decimal? ImpliziterNachlassProzent(decimal effektiverAltpreis, decimal? richtigerPreis)
        {
            // Reverses PreisAusNachlass. Example: old price 90 and new price 72 give (1 − 0.8) ×
            // 100 = 20.00. The result is rounded to two places with midpoints away from zero, so
            // it may differ slightly from the percentage that produced a rounded price.
            if (!richtigerPreis.HasValue || effektiverAltpreis <= 0m) return null;
            if (richtigerPreis.Value < 0m || richtigerPreis.Value > effektiverAltpreis) return null;
            return Math.Round((1m - richtigerPreis.Value / effektiverAltpreis) * 100m, 2, MidpointRounding.AwayFromZero);
        }
    }
}
