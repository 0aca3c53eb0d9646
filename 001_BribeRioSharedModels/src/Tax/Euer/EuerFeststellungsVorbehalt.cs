/*
 * Turns the finding of a consistency check on a recorded determination into one fixed German
 * display sentence, and holds the small data types that the finding and the check's input carry.
 * Zeile picks the text by the finding's kind; most texts begin with Kopf, which identifies the
 * record, and the drift texts end with Genannt, which names the affected base rows.
 * EuerGegenprobeBefund derives its blocking signal from the kind alone, while each EuerDriftZeile
 * decides its own blocking from its explanation. Nothing here reads or writes storage; every text
 * is built only from the values handed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer
{
    /// <summary>
    /// Der Vorbehaltstext zur Gegenprobe einer Festschreibung — Wort für Wort, nicht sinngemäß.
    /// An den Zahlen ist dabei nie etwas auszusetzen; jeder Befund ist anders zu lesen.
    /// </summary>
    public static class EuerFeststellungsVorbehalt
    {
        /// <summary>Wieviele gestörte Grundlagenzeilen die Zeile beim Namen nennt — der Rest zählt.</summary>
        private const int HoechstensGenannt = 8;

        /// <summary>
        /// A null finding returns the "not performed" sentence before any member is read. That is
        /// why every helper below may dereference befund without its own null check.
        /// </summary>
        public static string Zeile(EuerGegenprobeBefund befund)
        {
            if (befund == null)
            {
                return "Gegenprobe zur Festschreibung: nicht durchgeführt. Ob die Grundlagen "
                     + "dieses Berichts noch dieselben sind wie bei der Erklärung, ist damit "
                     + "nicht festgestellt.";
            }

            // Any kind not listed, including BestandsdriftOhneStorno, falls to the last branch, which is the
            // unrecorded-change text.
            return befund.Art switch
            {
                EuerGegenprobeArt.KeineFeststellung =>
                    "Für diesen Zeitraum ist keine Festschreibung hinterlegt. An den Zahlen ist "
                    + "nichts auszusetzen — sie sind nur nicht gegen eine abgegebene Erklärung "
                    + "nachprüfbar.",

                EuerGegenprobeArt.NichtPruefbar =>
                    Kopf(befund)
                    + "Zu ihr sind keine Grundlagenzeilen hinterlegt; ob die Grundlage noch "
                    + "dieselbe ist, lässt sich damit nicht prüfen.",

                EuerGegenprobeArt.ZeitraumWeichtAb =>
                    Kopf(befund) + "Sie erklärt einen ANDEREN Zeitraum" + ErklaerterZeitraum(befund)
                    + " als den hier gezeigten. Zwei verschieden große Zeiträume lassen sich nicht "
                    + "gegeneinander halten — an den Zahlen ist nichts auszusetzen, sie sind nur "
                    + "nicht gegen diese Erklärung nachprüfbar.",

                EuerGegenprobeArt.Regeldrift =>
                    Kopf(befund) + RegelSatz(befund),

                EuerGegenprobeArt.RahmenWeichtAb =>
                    Kopf(befund)
                    + "Seither hat sich der RAHMEN geändert, unter dem gerechnet wird — der "
                    + "Umsatzsteuerstatus oder der Beginn des Wirtschaftsjahres. Dieselben "
                    + "Grundlagenzeilen ergeben darunter eine andere Zahl "
                    + "(§ 19 UStG entscheidet über den Vorsteuerabzug). Es gilt die heutige "
                    + "Rechnung; aufgelöst wird die Abweichung durch eine berichtigte Festschreibung.",

                EuerGegenprobeArt.Bestaetigt =>
                    Kopf(befund)
                    + "Regelstand und alle festgeschriebenen Grundlagenzeilen stimmen überein. "
                    + "Geprüft wurden die hinterlegten Regelwerte und der Inhalt der Bestandszeilen "
                    + "— nicht der Rechenweg.",

                EuerGegenprobeArt.Nachzuegler =>
                    Kopf(befund)
                    + "Seither wurden Zahlungen aus dem alten Zahlungsledger nachgeholt, die es bei "
                    + "der Erklärung noch nicht gab. Das Geld ist nicht neu, die heutige Rechnung "
                    + "enthält es aber. " + Genannt(befund),

                EuerGegenprobeArt.BestandsdriftMitStorno =>
                    Kopf(befund)
                    + "Seither haben sich Grundlagen geändert; jede Änderung ist als Stornierung "
                    + "aufgezeichnet und damit nachvollziehbar (§ 146 AO). Es gilt die heutige "
                    + "Rechnung. " + Genannt(befund),

                _ =>
                    Kopf(befund)
                    + "Seither haben sich Grundlagen geändert, OHNE dass eine Stornierung das "
                    + "aufzeichnet. Es gilt die heutige Rechnung; aufgelöst wird die Abweichung "
                    + "durch eine berichtigte Festschreibung, nicht durch das Ändern der alten. "
                    + Genannt(befund),
            };
        }

        /// <summary>
        /// Builds the identifying prefix that most kinds share. For Wirtschaftsjahr 2023, Id 7,
        /// created 05.03.2024 by " Kasse ", RegelVersion R2 and correcting record 5, the result is
        /// "Gegenprobe zur Festschreibung 2023, Nr. 7 (am 05.03.2024 durch Kasse, Regelstand R2,
        /// berichtigt Festschreibung 5): ".
        /// </summary>
        private static string Kopf(EuerGegenprobeBefund befund)
        {
            var f = befund.Feststellung;
            // Without a record only the bare prefix is returned, so the kind text that follows
            // still reads as a sentence, just without identification.
            if (f == null)
            {
                return "Gegenprobe zur Festschreibung: ";
            }
            var von = string.IsNullOrWhiteSpace(f.ErstelltVon) ? "unbekannt" : f.ErstelltVon.Trim();
            // A DateTime left at its default value counts as having no timestamp and is not
            // printed as 01.01.0001.
            var wann = f.ErstelltAm == default
                ? "ohne Zeitpunkt"
                : "am " + f.ErstelltAm.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
            var berichtigt = f.ErsetztFestschreibungId.HasValue
                ? ", berichtigt Festschreibung " + f.ErsetztFestschreibungId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
            // A zero or negative Id is shown as "ohne Nummer" instead of a number.
            var nummer = f.Id > 0
                ? "Nr. " + f.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "ohne Nummer";

            return "Gegenprobe zur Festschreibung " + f.Wirtschaftsjahr.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + $", {nummer} ({wann} durch {von}, Regelstand {f.RegelVersion}{berichtigt}): ";
        }

        /// <summary>
        /// Returns the record's own period in parentheses, or nothing without a record. The
        /// ZeitraumWeichtAb text then still reads "einen ANDEREN Zeitraum als den hier gezeigten".
        /// </summary>
        private static string ErklaerterZeitraum(EuerGegenprobeBefund befund)
        {
            var f = befund.Feststellung;
            return f == null
                ? string.Empty
                : " (" + f.ZeitraumVon.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) + " bis "
                       + f.ZeitraumBis.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Only VersionFehlt gets the "no longer stored" sentence. Every other rule finding,
        /// including any later value, gets the "values changed" sentence.
        /// </summary>
        private static string RegelSatz(EuerGegenprobeBefund befund)
            => befund.Regelbefund == EuerRegelBefund.VersionFehlt
                ? "Der damals benannte Regelstand ist in diesem Programm nicht mehr hinterlegt. "
                    + "Unter welchen Regeln die erklärten Zahlen entstanden sind, lässt sich damit "
                    + "nicht nachweisen, und dieser Bericht kann sie nicht reproduzieren."
                : "Der damals benannte Regelstand ist zwar hinterlegt, seine Werte haben sich "
                    + "aber geändert. Dieser Bericht rechnet damit unter ANDEREN Regeln als die "
                    + "abgegebene Erklärung.";

        /// <summary>
        /// Lists at most HoechstensGenannt affected rows, ordered by the carrier's numeric enum
        /// value and then by carrier id. With 11 rows, the first 8 are named and " und 3 weitere"
        /// is appended.
        /// </summary>
        private static string Genannt(EuerGegenprobeBefund befund)
        {
            var zeilen = befund.Zeilen ?? System.Array.Empty<EuerDriftZeile>();
            // A null or empty row list yields an empty string, so the drift text simply ends after
            // its previous sentence.
            if (zeilen.Count == 0)
            {
                return string.Empty;
            }
            var genannt = zeilen
                .OrderBy(z => (int)z.Traeger)
                .ThenBy(z => z.TraegerId)
                .Take(HoechstensGenannt)
                .Select(z => $"{Traegername(z.Traeger)} {z.TraegerId} ({Driftname(z.Art)})");
            // Each entry reads as carrier name, id and drift kind, for example "Anlagegut 42
            // (neu)".
            var text = new StringBuilder("Betroffen: ").Append(string.Join(", ", genannt));
            if (zeilen.Count > HoechstensGenannt)
            {
                text.Append($" und {zeilen.Count - HoechstensGenannt} weitere");
            }
            return text.Append('.').ToString();
        }

        /// <summary>
        /// Any carrier other than Zuordnung, Anlagegut and Beleg is shown as "Zahlungsvorgang".
        /// </summary>
        private static string Traegername(EuerFeststellungTraeger t)
            => t switch
            {
                EuerFeststellungTraeger.Zuordnung => "Zuordnung",
                EuerFeststellungTraeger.Anlagegut => "Anlagegut",
                EuerFeststellungTraeger.Beleg     => "Eingangsbeleg",
                _                                 => "Zahlungsvorgang",
            };

        /// <summary>
        /// Any drift kind other than Fehlt and Neu is shown as "geändert".
        /// </summary>
        private static string Driftname(EuerDriftArt a)
            => a switch
            {
                EuerDriftArt.Fehlt => "nicht mehr vorhanden",
                EuerDriftArt.Neu   => "neu",
                _                  => "geändert",
            };
    }

    /// <summary>
    /// Eine einzelne Abweichung zwischen Bestand und Festschreibung.
    /// </summary>
    public sealed class EuerDriftZeile
    {
        public EuerFeststellungTraeger Traeger     { get; init; }
        public int            TraegerId { get; init; }
        public EuerDriftArt   Art       { get; init; }

        /// <summary>Was diese Abweichung erklärt; ohne Erklärung sperrt die Zeile.</summary>
        public EuerDriftErklaerung Erklaerung { get; init; }

        /// <summary>
        /// A row blocks only when its explanation is Keine. Any recorded explanation releases that
        /// row.
        /// </summary>
        public bool Sperrt => Erklaerung == EuerDriftErklaerung.Keine;
    }

    /// <summary>
    /// The frame under which a report is computed: the period plus the sales-tax status and
    /// fiscal-year references. When unset, WjBeginnMonat defaults to 1, so the fiscal year begins
    /// in January.
    /// </summary>
    public sealed class EuerBerichtsRahmen
    {
        public DateTime Von { get; init; }
        public DateTime Bis { get; init; }

        public int? UmsatzsteuerstatusId { get; init; }

        public int? WirtschaftsjahrId { get; init; }

        public int WjBeginnMonat { get; init; } = 1;
    }

    public sealed class EuerGegenprobeBefund
    {
        /// <summary>
        /// The kind selects both the text in Zeile and the finding-level Sperrt signal.
        /// </summary>
        public EuerGegenprobeArt Art { get; init; }

        /// <summary>
        /// Read only for the Regeldrift kind, where it chooses between the two rule sentences.
        /// </summary>
        public EuerRegelBefund Regelbefund { get; init; }

        /// <summary>
        /// May be null. Kopf and ErklaerterZeitraum then fall back to text without identification
        /// or period.
        /// </summary>
        public EuerFestschreibung Feststellung { get; init; }

        /// <summary>
        /// Das Sperrsignal des Befunds: gesetzt bei ungeklärter Bestandsabweichung,
        /// geändertem Regelstand und geändertem Rahmen.
        /// </summary>
        public bool Sperrt => Art is EuerGegenprobeArt.BestandsdriftOhneStorno
            or EuerGegenprobeArt.Regeldrift
            or EuerGegenprobeArt.RahmenWeichtAb;

        /// <summary>
        /// Recomputed from Zeilen on every access and independent of the finding-level Sperrt. A
        /// Regeldrift finding therefore blocks even when this list is empty, and
        /// BestandsdriftMitStorno can still contain blocking rows.
        /// </summary>
        public IReadOnlyList<EuerDriftZeile> SperrendeZeilen
            => Zeilen.Where(z => z.Sperrt).ToList();

        /// <summary>Die Zeilen, an denen Bestand und Festschreibung voneinander abweichen.</summary>
        public IReadOnlyList<EuerDriftZeile> Zeilen { get; init; } = Array.Empty<EuerDriftZeile>();
    }

    /// <summary>
    /// Die Datensätze, die zu einer Feststellung gelesen wurden.
    /// </summary>
    public sealed class EuerFeststellungsBestand
    {
        /// <summary>
        /// Every list defaults to an empty array, so a holder whose lists are never set enumerates
        /// as empty rather than null.
        /// </summary>
        public IReadOnlyList<PaymentTransaction>    Vorgaenge   { get; init; } = Array.Empty<PaymentTransaction>();
        public IReadOnlyList<PaymentAllocation>     Zuordnungen { get; init; } = Array.Empty<PaymentAllocation>();
        public IReadOnlyList<Anlagegut>             Anlagegueter { get; init; } = Array.Empty<Anlagegut>();
        public IReadOnlyList<BelegModel>            Belege      { get; init; } = Array.Empty<BelegModel>();
    }
}
