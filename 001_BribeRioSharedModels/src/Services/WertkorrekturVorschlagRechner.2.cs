using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Baut aus der zeilenweisen Wertkorrektur der Geschäftsführer-Zuschauung
    /// die Korrekturpositions-Vorschläge des Preisanpassungs-Assistenten.
    ///
    /// Reine Rechenlogik ohne WPF-/DB-Abhängigkeit, damit xUnit-getestet (Block F). Die
    /// eigentliche Betragsberechnung je Korrekturposition übernimmt der bereits getestete
    /// <see cref="Preiskorrektur.Berechne"/> — dieser Rechner liefert die Preiseingaben je
    /// Positionskennzeichen und wandelt das Ergebnis in Zeilenvorschläge um.
    ///
    /// Einheitliche Bezugsbasis: Die Wertkorrektur rechnet den Korrekturbetrag als
    /// (ursprünglicher Preis je Einheit − richtiger Preis je Einheit) × Korrekturmenge. Der
    /// „ursprüngliche Preis je Einheit" ist aber nicht der ungerabattierte Listenpreis, sondern
    /// der Preis NACH Positionsrabatt. Deshalb wird für die Rechenregel der rabattbereinigte
    /// „Effektiv-Preis" des ORIGINALS verwendet (Preis × (1 − %/100)).
    /// <see cref="WertkorrekturOriginalZeile"/> bleibt unangetastet.
    ///
    /// Rundung im Prozentmodus über <see cref="Preisgenauigkeit"/>.
    /// </summary>
    public static class WertkorrekturVorschlagRechner
    {
        /// <summary>
        /// Erzeugt aus den Originalpositionen und den Korrekturpreisen die Korrekturpositions-
        /// Vorschläge (Vorbelegung: richtiger Preis = ursprünglicher Einzelpreis, Menge = gesamte
        /// Menge → jede Zeile bleibt ohne Änderung wirkungslos und wird nicht vorgeschlagen).
        /// </summary>
        /// <param name="originale">Die frischen Zielpositionen (WFKA-/Altaufträge).</param>
        /// <param name="eingaben">Korrekturpreise je Positionskennzeichen.</param>
        /// <param name="bruttoModus">true: Bezugsbasis ist der Brutto-Preis.</param>
        /// <param name="richtung">Mindernd oder erhöhend.</param>
        /// <param name="belegtext">Übersetzung der Rechenregel-Texte.</param>
        public static WertkorrekturErgebnis Erzeuge(
            IReadOnlyList<WertkorrekturOriginalZeile> originale,
            IReadOnlyList<WertkorrekturEingabeZeile> eingaben,
            bool bruttoModus,
            BribeRio.SharedModels.Enums.KorrekturRichtung richtung =
                BribeRio.SharedModels.Enums.KorrekturRichtung.Mindernd,
            Func<string, string> belegtext = null)
        {
            // Any value other than Erhoehend, including the default, is handled as a reducing
            // correction.
            var erhoehend = richtung == BribeRio.SharedModels.Enums.KorrekturRichtung.Erhoehend;
            var vorschlaege = new List<WertkorrekturZeilenVorschlag>();
            var warnungen = new List<string>();

            // Mehrfachtreffer je Kennzeichen: nur die erste Position wird verwendet.
            var positionProKennzeichen = (originale ?? Array.Empty<WertkorrekturOriginalZeile>())
                .Where(o => o != null && !string.IsNullOrWhiteSpace(o.PositionId))
                .GroupBy(o => o.PositionId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            foreach (var eingabe in eingaben ?? Array.Empty<WertkorrekturEingabeZeile>())
            {
                // Lines without a correct price, without an id, or whose id matches no original
                // are skipped silently and produce no warning.
                if (eingabe?.RichtigerEinzelpreis == null ||
                    eingabe.PositionId == null ||
                    !positionProKennzeichen.TryGetValue(eingabe.PositionId, out var original))
                    continue;

                var korrekterPreis = eingabe.RichtigerEinzelpreis.Value;
                if (korrekterPreis < 0)
                {
                    // A negative price is rejected before the direction check, so it never gets
                    // the misleading "not a reduction" message.
                    warnungen.Add($"Position {original.Bezeichnung}: ein negativer Preis ist keine gültige Eingabe.");
                    continue;
                }

                // Rabattbereinigt: siehe Typ-Doku (Preis × (1 − Rabatt/100)).
                var rabattFaktor = 1m - original.RabattProzent / 100m;
                // Worked example: a net price of 100 with 10 % line discount gives 100 × 0.9 = 90,
                // and 90 is the base that the entered price is compared against.
                var effektivEinheitspreis = (bruttoModus ? original.EinzelpreisBrutto : original.EinzelpreisNetto) * rabattFaktor;

                // Richtungsschutz: liegt der eingegebene Preis auf der falschen Seite, ist das
                // keine Korrektur dieser Richtung — es wird KEINE Korrekturformel angewendet.
                if (!erhoehend && korrekterPreis > effektivEinheitspreis + 0.0005m)
                {
                    // A tolerance of 0.0005 lets a price that matches the effective price after
                    // rounding pass; such a line then turns out not effective further down and is
                    // dropped without a warning.
                    warnungen.Add(
                        $"Position {original.Bezeichnung}: der richtige Preis liegt ÜBER dem ursprünglichen " +
                        $"({Format(korrekterPreis)} statt {Format(effektivEinheitspreis)}). Das ist keine Minderung — " +
                        $"bitte die Korrekturart 'Betrag nachberechnen' verwenden.");
                    continue;
                }
                // This is the mirror of the check above for increasing corrections, with the same
                // tolerance.
                if (erhoehend && korrekterPreis < effektivEinheitspreis - 0.0005m)
                {
                    warnungen.Add(
                        $"Position {original.Bezeichnung}: der richtige Preis liegt UNTER dem ursprünglichen " +
                        $"({Format(korrekterPreis)} statt {Format(effektivEinheitspreis)}). Das ist keine Nachberechnung — " +
                        $"bitte die Korrekturart 'Rechnungsbetrag mindern' verwenden.");
                    continue;
                }

                // Korrekturmenge ist ein TEIL der Originalmenge: sie darf nicht größer sein
                // als die Originalmenge.
                var korrekturMenge = eingabe.BetroffeneMenge ?? original.Menge;
                // A missing quantity means the whole original quantity. Zero, a negative value or
                // more than the original are rejected, so the correction never covers more units
                // than were invoiced.
                if (korrekturMenge <= 0 || korrekturMenge > original.Menge)
                {
                    warnungen.Add(
                        $"Position {original.Bezeichnung}: die betroffene Menge muss zwischen 0 und {original.Menge:0.##} liegen.");
                    continue;
                }

                // Only the price field of the active mode is filled; the other side stays 0 or
                // null, and Berechne is left to derive it from the VAT rate.
                var eingabePreis = new PreiskorrekturEingabe
                {
                    UrspruenglicherEinzelpreisNetto = bruttoModus ? 0m : effektivEinheitspreis,
                    UrspruenglicherEinzelpreisBrutto = bruttoModus ? effektivEinheitspreis : 0m,
                    NeuerEinzelpreisNetto = bruttoModus ? (decimal?)null : korrekterPreis,
                    NeuerEinzelpreisBrutto = bruttoModus ? (decimal?)korrekterPreis : null,
                    BetroffeneMenge = korrekturMenge,
                    UmsatzsteuerProzent = original.UmsatzsteuerProzent,
                    BruttoPreismodus = bruttoModus
                };
                var ergebnis = Preiskorrektur.Berechne(eingabePreis);

                // The default prefill (correct price equals the original, full quantity) always
                // ends here, so untouched lines never appear as suggestions.
                if (!ergebnis.IstWirksam)
                    continue; // richtiger Preis = ursprünglicher Preis → keine Korrektur nötig

                vorschlaege.Add(new WertkorrekturZeilenVorschlag(
                    positionId: original.PositionId,
                    bezeichnung: original.Bezeichnung + " — " + ergebnis.Beschreibung(belegtext),
                    menge: ergebnis.Menge,
                    einzelpreisDeltaNetto: ergebnis.EinzelpreisDeltaNetto,
                    einzelpreisDeltaBrutto: ergebnis.EinzelpreisDeltaBrutto,
                    umsatzsteuerProzent: original.UmsatzsteuerProzent,
                    summeNetto: ergebnis.SummeNetto,
                    summeBrutto: ergebnis.SummeBrutto,
                    artikelNr: original.ArtikelNr,
                    einheit: original.Einheit));
            }

            // The totals are summed only over accepted suggestions; lines with warnings contribute
            // nothing.
            return new WertkorrekturErgebnis(
                vorschlaege: vorschlaege,
                warnungen: warnungen,
                gesamtNetto: vorschlaege.Sum(z => z.SummeNetto),
                gesamtBrutto: vorschlaege.Sum(z => z.SummeBrutto));
        }

        private static string Format(decimal wert) => KorrekturBelegtexte.Preis(wert);

        /// <summary>
        /// Prozentmodus der Wertkorrektur: wendet einen einheitlichen Nachlass auf jede
        /// Originalposition an und liefert die Korrekturpreise in derselben Form wie die manuelle
        /// Eingabe — sie laufen damit ohne Sonderlogik durch <see cref="Erzeuge"/>. Bezugsbasis
        /// je Zeile ist der Preis NACH Positionsrabatt (analog zu <see cref="Erzeuge"/>), der
        /// neue Preis wird kaufmännisch gerundet.
        /// </summary>
        /// <param name="prozent">Nachlass in %; bei 0 oder weniger bzw. über 100 wird null geliefert.</param>
        public static IReadOnlyList<WertkorrekturEingabeZeile> WendeProzentAn(
            IReadOnlyList<WertkorrekturOriginalZeile> originale,
            decimal prozent,
            bool bruttoModus)
        {
            // The range check comes first, so callers get null for 0, negative values or more than
            // 100, not a list of unchanged prices. Exactly 100 is allowed and gives price 0.
            if (prozent <= 0 || prozent > 100m)
                return null;

            var faktor = 1m - prozent / 100m;

            return (originale ?? Array.Empty<WertkorrekturOriginalZeile>())
                .Where(o => o != null && !string.IsNullOrWhiteSpace(o.PositionId))
                .Select(o =>
                {
                    // The variable holds the undiscounted price here; the line discount is applied
                    // in the next step, so the base matches the effective price in Erzeuge.
                    var effektiv = bruttoModus ? o.EinzelpreisBrutto : o.EinzelpreisNetto;
                    var neuerPreis = Preisgenauigkeit.RundePreis(
                        effektiv * (1m - o.RabattProzent / 100m) * faktor);
                    // The quantity is left null so that Erzeuge uses the full original quantity.
                    // Rounding can move the price slightly away from the exact value, but it stays
                    // within the direction tolerance there.
                    return new WertkorrekturEingabeZeile(o.PositionId, neuerPreis, null);
                })
                .ToList();
        }

        /// <summary>
        /// Vorbelegung des neuen Preises aus "x% Nachlass": neuer Preis = Effektiv-Altpreis ×
        /// (1 − Prozent/100), kaufmännisch gerundet. Null bei Prozent von 0 oder weniger bzw.
        /// über 100.
        /// </summary>
        public static decimal? PreisAusNachlass(decimal effektiverAltpreis, decimal prozent)
        {
            if (prozent <= 0 || prozent > 100m)
                return null;
            // Worked example: an effective price of 90 with 15 % gives 90 × 0.85 = 76.5 before
            // rounding.
            return Preisgenauigkeit.RundePreis(effektiverAltpreis * (1m - prozent / 100m));
        }

        /// <summary>
        /// Umkehrung zum Anzeigefeld "x% Nachlass": der neue Preis, den der Nutzer von Hand in den Korrekturpreisspalten
        /// eingegeben hat, ergibt implizit den Prozentsatz relativ zum effektiven Altpreis. Null bei
        /// ungültigen Eingaben (Preis fehlt, Altpreis nicht positiv oder Preis außerhalb 0–Altpreis).
        /// </summary>
        public static decimal? ImpliziterNachlassProzent(decimal effektiverAltpreis, decimal? richtigerPreis)
        {
            // An old price of zero or less is rejected, which also prevents a division by zero
            // below.
            if (!richtigerPreis.HasValue || effektiverAltpreis <= 0)
                return null;
            if (richtigerPreis.Value < 0 || richtigerPreis.Value > effektiverAltpreis)
                return null;
            // Worked example: an old price of 90 and a new price of 76.5 give (1 − 0.85) × 100 =
            // 15.00. Rounding to two places means a round trip through PreisAusNachlass can differ
            // slightly.
            return Math.Round(
                (1m - richtigerPreis.Value / effektiverAltpreis) * 100m,
                2,
                MidpointRounding.AwayFromZero);
        }
    }
}
