using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Geschäftsregeln der Angaben-Berichtigung: Prüfung des Mindestsatzes an Angaben
    /// (geführtes Feld, neuer Wert, bei sonstiger Angabe ein Kundentext), der bisherige Wert
    /// aus dem Dokument, das Lesen eines Leistungszeitraums aus Text, die Belegzeilen und der
    /// Schlusstextblock. Reine Funktionen ohne Oberfläche.
    /// </summary>
    public static class AngabenBerichtigungRegeln
    {
        /// <summary>Das in der Zeitraumschreibung erwartete Datumsformat (de-DE).</summary>
        private const string DatumsFormat = "dd.MM.yyyy";

        /// <summary>
        /// Überschrift des Schlusstextblocks vor der Aufzählung der berichtigten Angaben.
        /// </summary>
        public const string SchlusstextUeberschrift =
            "Berichtigung der Rechnungsangaben:";

        /// <summary>
        /// Prüft, ob der Mindestsatz an Angaben vorliegt. Leere Einträge werden übergangen;
        /// ohne Angaben wird nur <see cref="AngabenBerichtigungsFehler.KeineAngaben"/> gemeldet,
        /// sonst jede Fehlerart höchstens einmal in der Reihenfolge ihres ersten Auftretens.
        /// </summary>
        public static IReadOnlyList<AngabenBerichtigungsFehler> Pruefe(
            IReadOnlyList<BerichtigteAngabe> angaben)
        {
            var fehler = new List<AngabenBerichtigungsFehler>();
            // Null entries are dropped first, so a list holding only nulls counts as empty and
            // reports KeineAngaben alone.
            var lueckenlos = (angaben ?? Array.Empty<BerichtigteAngabe>())
                .Where(a => a != null)
                .ToList();
            if (lueckenlos.Count == 0)
            {
                fehler.Add(AngabenBerichtigungsFehler.KeineAngaben);
                return fehler; // Ohne Angaben entfallen die Einzelprüfungen.
            }
            foreach (BerichtigteAngabe angabe in lueckenlos)
            {
                // A missing field and the placeholder Keine count the same, so an entry with Feld
                // Keine still needs a real field.
                if (angabe.Feld is null or BerichtigungsFeld.Keine)
                {
                    Ergaenze(fehler, AngabenBerichtigungsFehler.FeldFehlt);
                }
                if (string.IsNullOrWhiteSpace(angabe.NeuerWert))
                {
                    Ergaenze(fehler, AngabenBerichtigungsFehler.NeuerWertFehlt);
                }
                // Only Sonstiges needs a customer text, because the field name alone does not say
                // what was corrected.
                if (angabe.Feld == BerichtigungsFeld.Sonstiges
                    && string.IsNullOrWhiteSpace(angabe.Kundentext))
                {
                    Ergaenze(fehler, AngabenBerichtigungsFehler.KundentextFehlt);
                }
            }
            return fehler;
        }

        /// <summary>
        /// Adds the error only once, so ten entries without a new value still yield a single
        /// NeuerWertFehlt, at the place of its first appearance.
        /// </summary>
        private static void Ergaenze(
            List<AngabenBerichtigungsFehler> fehler,
            AngabenBerichtigungsFehler wert)
        {
            if (!fehler.Contains(wert))
            {
                fehler.Add(wert);
            }
        }

        /// <summary>
        /// Der bisherige Wert des Feldes aus dem Dokument: Kundenname aus Vor- und Nachname,
        /// Leistungsdatum als einzelnes Datum oder Zeitraum, Bestellnummer, externe Referenz
        /// und eine einzeilige Lieferadresse („Straße, PLZ Ort“). Für andere Felder und leere
        /// Werte null.
        /// </summary>
        public static string AltWertAusDokument(BerichtigungsFeld feld, Dokument dokument)
        {
            if (dokument == null)
            {
                return null;
            }
            switch (feld)
            {
                case BerichtigungsFeld.KundenName:
                    // Blank name parts are skipped, so a lone surname gives "Meier" with no
                    // leading space, and two blanks give null.
                    return LeerZuNull(string.Join(" ",
                        new[] { dokument.KundeVorname?.Trim(), dokument.KundeNachname?.Trim() }
                            .Where(t => !string.IsNullOrWhiteSpace(t))));
                case BerichtigungsFeld.Leistungsdatum:
                    // Both limits pass through NurEchtesDatum first, so a prefilled placeholder
                    // date is never shown as the previous value.
                    DateTime? von = NurEchtesDatum(dokument.LeistungsdatumVon);
                    DateTime? bis = NurEchtesDatum(dokument.LeistungsdatumBis);
                    // Equal limits are shown as one date, so 03.05.2024 to 03.05.2024 reads
                    // "03.05.2024" and not a one-day range.
                    if (von.HasValue && bis.HasValue && von != bis)
                    {
                        return von.Value.ToString(DatumsFormat) + " - "
                            + bis.Value.ToString(DatumsFormat);
                    }
                    // If only one limit is real, that limit alone is shown; with neither, the
                    // result is null.
                    DateTime? einzel = von ?? bis;
                    return einzel?.ToString(DatumsFormat);
                case BerichtigungsFeld.Bestellnummer:
                    return LeerZuNull(dokument.OrderNumber);
                case BerichtigungsFeld.ExterneReferenz:
                    return LeerZuNull(dokument.ExterneRechnungsNr);
                case BerichtigungsFeld.Lieferadresse:
                    string strasse = LeerZuNull(dokument.Lieferstrasse?.Trim());
                    // Postcode and town form one part and the street another, so "Hauptstr. 1"
                    // with "12345 Berlin" gives "Hauptstr. 1, 12345 Berlin", and a missing street
                    // gives just "12345 Berlin".
                    string ortsteil = LeerZuNull(string.Join(" ",
                        new[] { dokument.LieferPlz?.Trim(), dokument.LieferOrt?.Trim() }
                            .Where(t => !string.IsNullOrWhiteSpace(t))));
                    return LeerZuNull(string.Join(", ",
                        new[] { strasse, ortsteil }.Where(t => t != null)));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Der in einem Text ausgedrückte Leistungszeitraum: ein Datum oder zwei durch
        /// Bindestrich, Gedankenstrich oder „bis“ getrennte Daten; ein einzelnes Datum ergibt
        /// einen Zeitraum von einem Tag, die frühere Grenze steht immer zuerst. Leer oder nicht
        /// auswertbar: null.
        /// </summary>
        public static (DateTime Von, DateTime Bis)? LeistungszeitraumAus(string neuerWert)
        {
            if (string.IsNullOrWhiteSpace(neuerWert))
            {
                return null;
            }
            // En and em dashes become " - " first so that every dash style splits the same way.
            // The plain "-" separator also splits "01.02.2024-05.02.2024" written without spaces.
            List<string> teile = neuerWert
                .Replace("–", " - ").Replace("—", " - ")
                .Split(new[] { " - ", " bis ", "-" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .ToList();
            // More than two parts, for example three dates, give null rather than a guessed range.
            if (teile.Count < 1 || teile.Count > 2)
            {
                return null;
            }
            // Short forms are accepted as well, so "1.2.24" reads as 01.02.2024 under the de-DE
            // calendar.
            string[] formate = { DatumsFormat, "d.M.yyyy", "dd.MM.yy", "d.M.yy" };
            var deutsch = CultureInfo.GetCultureInfo("de-DE");
            var datumsangaben = new List<DateTime>(2);
            foreach (string teil in teile)
            {
                // A single part that cannot be read voids the whole text, so "01.02.2024 bis
                // morgen" gives null.
                if (!DateTime.TryParseExact(teil, formate, deutsch,
                    DateTimeStyles.None, out DateTime wert))
                {
                    return null;
                }
                // The time part is cut off, so every limit is a plain calendar day.
                datumsangaben.Add(wert.Date);
            }
            DateTime ersteGrenze = datumsangaben[0];
            // A single date is used as both limits, which makes a one-day range.
            DateTime zweiteGrenze = datumsangaben.Count == 2
                ? datumsangaben[1]
                : datumsangaben[0];
            // Reversed input is swapped, so "10.03.2024 - 01.03.2024" gives 01.03.2024 as Von and
            // 10.03.2024 as Bis.
            return zweiteGrenze < ersteGrenze
                ? (zweiteGrenze, ersteGrenze)
                : (ersteGrenze, zweiteGrenze);
        }

        /// <summary>
        /// Die Belegzeilen aus den Angaben: je Angabe ein Titel „Berichtigung Feld: neuer Wert“
        /// bzw. mit bisherigem Wert „Berichtigung Feld: bisher … - richtig …“ und der getrimmte
        /// Kundentext als Zusatz.
        /// </summary>
        public static IReadOnlyList<AngabenBelegzeile> Belegzeilen(
            IReadOnlyList<BerichtigteAngabe> angaben)
        {
            return (angaben ?? Array.Empty<BerichtigteAngabe>())
                .Where(a => a != null)
                .Select(a =>
                {
                    string feld = FeldAnzeige(a.Feld);
                    // The previous value shows only when it is not blank; otherwise the title
                    // names just the new value.
                    string titel = string.IsNullOrWhiteSpace(a.AlterWert)
                        ? "Berichtigung " + feld + ": " + a.NeuerWert?.Trim()
                        : $"Berichtigung {feld}: bisher {a.AlterWert.Trim()} "
                          + $"- richtig {a.NeuerWert?.Trim()}";
                    // A blank customer text becomes null, so the line carries no empty addition.
                    return new AngabenBelegzeile(titel, LeerZuNull(a.Kundentext?.Trim()));
                })
                .ToList();
        }

        /// <summary>
        /// Der Schlusstextblock: die Überschrift, danach je Angabe eine Zeile mit Feld und neuem
        /// Wert (mit bisherigem Wert, wenn er vorliegt) und gegebenenfalls eine Zeile mit dem
        /// getrimmten Kundentext. Leer, wenn keine Angabe vorliegt.
        /// </summary>
        public static IReadOnlyList<string> Schlusstextblock(IReadOnlyList<BerichtigteAngabe> angaben)
        {
            // Null entries are dropped here too, so a list of nulls gives no block and not a lone
            // heading.
            var liste = (angaben ?? Array.Empty<BerichtigteAngabe>()).Where(a => a != null).ToList();
            if (liste.Count == 0)
            {
                return Array.Empty<string>();
            }
            // The heading always comes first and appears only once, however many entries follow.
            var zeilen = new List<string> { SchlusstextUeberschrift };
            foreach (BerichtigteAngabe angabe in liste)
            {
                string feld = FeldAnzeige(angabe.Feld);
                string neu = angabe.NeuerWert?.Trim();
                zeilen.Add(string.IsNullOrWhiteSpace(angabe.AlterWert)
                    ? feld + ": " + neu
                    : $"{feld}: bisher {angabe.AlterWert.Trim()} - richtig {neu}");
                string text = angabe.Kundentext?.Trim();
                // A blank customer text adds no line, so the block never holds empty lines.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    zeilen.Add(text);
                }
            }
            return zeilen;
        }

        /// <summary>
        /// Der Anzeigename des Feldes, wie er im Beleg erscheint; ohne bekanntes Feld „Angabe“.
        /// </summary>
        public static string FeldAnzeige(BerichtigungsFeld? feld)
        {
            return feld switch
            {
                BerichtigungsFeld.Rechnungsadresse => "Rechnungsadresse",
                BerichtigungsFeld.Lieferadresse => "Lieferadresse",
                BerichtigungsFeld.KundenName => "Kundenname",
                BerichtigungsFeld.UstIdNr => "USt-IdNr.",
                BerichtigungsFeld.Leistungsdatum => "Leistungsdatum",
                BerichtigungsFeld.Bestellnummer => "Bestellnummer",
                BerichtigungsFeld.ExterneReferenz => "Externe Referenz",
                BerichtigungsFeld.Zahlungsbedingungen => "Zahlungsbedingungen",
                BerichtigungsFeld.Sonstiges => "Sonstige Angabe",
                _ => "Angabe",
            };
        }

        /// <summary>Leer oder nur Leerraum wird zu null.</summary>
        private static string LeerZuNull(string wert)
        {
            return string.IsNullOrWhiteSpace(wert) ? null : wert;
        }

        /// <summary>Nur ein echtes Datum, kein Vorbelegungswert.</summary>
        private static DateTime? NurEchtesDatum(DateTime? wert)
        {
            return KorrekturDatumsVorbelegung.EchtesDatum(wert);
        }
    }
}
