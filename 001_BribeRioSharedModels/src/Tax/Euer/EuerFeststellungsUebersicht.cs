using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer
{
    /// <summary>
    /// Einträge des Feststellungsbuchs zu einem Zeitraum — verbindungslose Anzeigeschicht.
    ///
    /// Angezeigt wird exakt das, was in der Tabelle steht. Diese Schicht rechnet nichts nach,
    /// fragt nichts ab und schreibt nichts.
    ///
    /// Ausgezeichnet wird nur, was die Tabelle entscheidet:
    ///   • ohne Nachfolgeverweis → ausdrücklich als geltend;
    ///   • ist etwas ersetzt, steht es dabei — einschließlich des Falles, dass die Liste die
    ///     ersetzte Festschreibung nicht enthält.
    /// </summary>
    public static class EuerFeststellungsUebersicht
    {
        /// <summary>
        /// Anzahl Fingerabdruck-Stellen in der Übersicht. Der volle Wert steht zusätzlich
        /// in den „Voll“-Spalten — gekürzt nur für die ÜBERSICHT, nie für den Nachweis.
        /// </summary>
        public const int FingerabdruckKurz = 12;

        /// <summary>Anzeigetext für ausdrücklich NICHT hinterlegte Grundlagenangaben.</summary>
        public const string NichtFestgehalten = "nicht festgehalten";

        /// <summary>
        /// Jahresschlüssel, unter denen Feststellungen zu einem Wirtschaftsjahr stehen
        /// können — ermittelt aus dem Ende des Wirtschaftsjahres.
        /// </summary>
        public static IReadOnlyList<int> Jahresschluessel(
            int wirtschaftsjahr,
            WirtschaftsjahrAufloesung aufloesung)
        {
            // The period bounds depend on the resolved business-year start. The year keys are
            // derived only from the end bound, so the same calendar period can yield different
            // keys under different resolutions.
            var grenzen = EuerWirtschaftsjahrBereich.Grenzen(wirtschaftsjahr, aufloesung);
            return EuerFeststellungsSuche.Jahresschluessel(grenzen.Bis);
        }

        /// <summary>
        /// Erklärungszeile zu den gelesenen Jahresschlüsseln und dem zugrunde gelegten Zeitraum.
        /// </summary>
        public static string Suchhinweis(
            int wirtschaftsjahr,
            WirtschaftsjahrAufloesung aufloesung)
        {
            var grenzen = EuerWirtschaftsjahrBereich.Grenzen(wirtschaftsjahr, aufloesung);
            // This recomputes the same bounds that the key lookup uses, so the text names exactly
            // the keys and dates that were read.
            var jahresschluessel = Jahresschluessel(wirtschaftsjahr, aufloesung);
            return "Gelesen wurde euer_festschreibung unter den Jahresschlüsseln "
                + string.Join(" und ", jahresschluessel.Select(Zahl))
                + " — unter beiden, weil ein und derselbe Zeitraum je nach aufgelöstem "
                + "Wirtschaftsjahresbeginn unter dem einen oder dem anderen abgelegt worden "
                + "sein KANN (EÜR-Etappe C3). Deshalb steht hier möglicherweise auch eine "
                + "Feststellung über ein ANDERES Wirtschaftsjahr; die Spalte "
                + "„Berichtigungskette“ sagt es bei jeder Zeile. Zugrunde gelegt ist der "
                + "Zeitraum " + Tag(grenzen.Von) + " bis " + Tag(grenzen.Bis)
                + " (" + EuerWirtschaftsjahrBereich.Herkunftssatz(aufloesung) + "). "
                + "Angezeigt wird ausschließlich, was in der Tabelle steht; dieses Fenster "
                + "rechnet nichts nach und schreibt nichts.";
        }

        /// <summary>
        /// Baut die anzuzeigende Kette. Robust gegen doppelt eingelesene Zeilen, gegen
        /// unbekannte ersetzt-Verweise und gegen NULL-Einträge.
        ///
        /// <para>
        /// <paramref name="grundlagen"/> wird NICHT aus der Datenbank geholt — dieses Modell
        /// verbindet sich mit nichts. Ohne übergebene Grundlagenzeilen bleibt die Liste der
        /// Grundlagen leer.
        /// </para>
        /// </summary>
        public static IReadOnlyList<EuerFeststellungsAnsichtZeile> Kette(
            IEnumerable<EuerFestschreibung>? koepfe,
            DateTime gefragtVon,
            DateTime gefragtBis,
            IReadOnlyDictionary<int, List<EuerFestschreibungZeile>>? grundlagen = null)
        {
            // Null entries are dropped, and duplicate rows with the same Id collapse to the first
            // one read. Ordering by Id gives a stable display order, so ids 7, 3, 7 become 3, 7.
            var nachId = (koepfe ?? Enumerable.Empty<EuerFestschreibung>())
                .Where(f => f != null)
                .GroupBy(f => f.Id)
                .Select(g => g.First())
                .OrderBy(f => f.Id)
                .ToList();

            // Wer auf wen zeigt: ersetzt-Verweis rückwärts gelesen. Er steht nur am NACHfolger.
            var zeigenAuf = nachId.Where(f => f.ErsetztFestschreibungId.HasValue)
                .GroupBy(f => f.ErsetztFestschreibungId.Value)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(f => f.Id).OrderBy(i => i).ToList());

            // Welche Festschreibungen geladen sind — daran misst der Kettensatz, ob eine
            // berichtigte Festschreibung mitgelesen wurde.
            var bekannteIds = new HashSet<int>(nachId.Select(f => f.Id));

            // There is one display row per distinct entry, including entries for another period
            // that share a year key. The row marks those instead of filtering them out.
            return nachId
                .Select(f => Zeile(f, zeigenAuf, bekannteIds, grundlagen, gefragtVon, gefragtBis))
                .ToList();
        }

        /// <summary>
        /// Erklärt die Festschreibung den VERLANGTEN Zeitraum? Gelesen über
        /// <see cref="EuerFeststellungsSuche.MitPassendemZeitraum"/> — damit die Übersicht
        /// den Zeitraum nicht selbst erneut auseinandernimmt.
        /// </summary>
        private static bool ErklaertDenZeitraum(EuerFestschreibung f, DateTime von, DateTime bis)
            => EuerFeststellungsSuche.MitPassendemZeitraum(new[] { f }, von, bis) != null;

        private static EuerFeststellungsAnsichtZeile Zeile(
            EuerFestschreibung f,
            IReadOnlyDictionary<int, List<int>> zeigenAuf,
            ISet<int> bekannteIds,
            IReadOnlyDictionary<int, List<EuerFestschreibungZeile>>? grundlagen,
            DateTime gefragtVon,
            DateTime gefragtBis)
        {
            // No successor entry means the list is null. A null list and an empty list are both
            // treated as "still in force".
            var nachfolger = zeigenAuf.TryGetValue(f.Id, out var n) ? n : null;
            var erklaertDenZeitraum = ErklaertDenZeitraum(f, gefragtVon, gefragtBis);

            var zeile = new EuerFeststellungsAnsichtZeile
            {
                Id = f.Id,
                Nummer = Zahl(f.Id),
                Wirtschaftsjahr = Zahl(f.Wirtschaftsjahr),
                Zeitraum = Tag(f.ZeitraumVon) + " bis " + Tag(f.ZeitraumBis),

                ErstelltVon = string.IsNullOrWhiteSpace(f.ErstelltVon)
                    ? "unbekannt"
                    : f.ErstelltVon.Trim(),
                // An unset timestamp equals DateTime's default value. It is shown as text rather than
                // as 01.01.0001.
                ErstelltAm = f.ErstelltAm == default
                    ? "ohne Zeitpunkt"
                    : Tag(f.ErstelltAm),
                RegelVersion = string.IsNullOrWhiteSpace(f.RegelVersion)
                    ? NichtFestgehalten
                    : f.RegelVersion.Trim(),
                // The short form is for the column only. RegelstandVoll keeps the full trimmed value
                // for proof views; a null value becomes an empty string there but "nicht festgehalten"
                // in the short form.
                Regelstand = Gekuerzt(f.RegelstandFingerabdruck),
                RegelstandVoll = (f.RegelstandFingerabdruck ?? string.Empty).Trim(),
                Wirtschaftsjahresbeginn = Beginnsatz(f),
                // Null ids stay visibly "nicht festgehalten" instead of being shown as 0.
                UmsatzsteuerstatusZeile = f.UmsatzsteuerstatusId.HasValue
                    ? Zahl(f.UmsatzsteuerstatusId.Value)
                    : NichtFestgehalten,
                WirtschaftsjahrZeile = f.WirtschaftsjahrId.HasValue
                    ? Zahl(f.WirtschaftsjahrId.Value)
                    : NichtFestgehalten,
                Anlass = string.IsNullOrWhiteSpace(f.Anlass)
                    ? "kein Anlass festgehalten"
                    : f.Anlass.Trim(),
                // The chain sentence receives the same period flag that is stored on the row, so text
                // and flag cannot disagree.
                Kette = Kettensatz(f, nachfolger, bekannteIds, erklaertDenZeitraum, gefragtVon, gefragtBis),
                ErklaertDenGefragtenZeitraum = erklaertDenZeitraum,
                // This must use the same test as the chain sentence, so that IstUeberholt is true
                // exactly when the text says "Überholt".
                IstUeberholt = nachfolger != null && nachfolger.Count > 0,
                Grundlagen = Grundlagenzeilen(f.Id, grundlagen),
            };
            return zeile;
        }

        /// <summary>
        /// Berichtigungskette einer Festschreibung: anderer Zeitraum, Nachfolger bzw. geltend,
        /// und welche Festschreibung sie berichtigt.
        /// </summary>
        private static string Kettensatz(
            EuerFestschreibung f,
            IReadOnlyList<int>? nachfolger,
            ISet<int> bekannteIds,
            bool erklaertDenGefragtenZeitraum,
            DateTime gefragtVon,
            DateTime gefragtBis)
        {
            var teile = new List<string>();
            // This sentence comes first, because an entry for another period may still be "in
            // force" within its own chain. The reader has to see the mismatch before that status.
            if (!erklaertDenGefragtenZeitraum)
            {
                teile.Add("ERKLÄRT EINEN ANDEREN ZEITRAUM als den gefragten ("
                    + Tag(gefragtVon) + " bis " + Tag(gefragtBis)
                    + ") — nur mitgelesen, weil sie sich einen Jahresschlüssel mit ihm teilt.");
            }

            // Successor ids are listed in ascending order, e.g. "Überholt durch Festschreibung 5,
            // 6."
            teile.Add(nachfolger != null && nachfolger.Count > 0
                ? "Überholt durch Festschreibung " + string.Join(", ", nachfolger.Select(Zahl)) + "."
                : "GELTEND — keine geladene Festschreibung überholt sie.");

            if (f.ErsetztFestschreibungId.HasValue)
            {
                var ersetzt = f.ErsetztFestschreibungId.Value;
                // This wording depends only on whether the replaced id was loaded. It does not
                // decide whether that entry exists elsewhere; it only says it may explain another
                // period.
                teile.Add(bekannteIds.Contains(ersetzt)
                    ? "Berichtigt Festschreibung " + Zahl(ersetzt) + "."
                    : "Berichtigt Festschreibung " + Zahl(ersetzt)
                        + " — diese liegt unter KEINEM der beiden gelesenen Jahresschlüssel und "
                        + "erklärt damit möglicherweise einen anderen Zeitraum.");
            }

            return string.Join(" ", teile);
        }

        /// <summary>
        /// Wirtschaftsjahresbeginn der Festschreibung — mit ihrer Herkunft.
        /// </summary>
        private static string Beginnsatz(EuerFestschreibung f)
        {
            // A month outside the named range is shown with its raw number rather than being
            // dropped, so a stored value such as 0 stays visible.
            var name = f.WjBeginnMonat is >= 1 and <= FingerabdruckKurz
                ? EuerWirtschaftsjahrVorbehalt.MonatsNameOeffentlich(f.WjBeginnMonat)
                : "Monat " + Zahl(f.WjBeginnMonat) + " (außerhalb von 1 bis 12)";

            // Only the FirmaWirtschaftsjahr origin counts as resolved. Every other or unrecognised
            // origin text is reported as a fixed assumption.
            return EuerWirtschaftsjahrHerkunftText.Zu(f.WjBeginnHerkunft)
                        == EuerWirtschaftsjahrHerkunft.FirmaWirtschaftsjahr
                ? name + " — aufgelöst aus dbo.firma_wirtschaftsjahr"
                : name + " — fest verdrahtet, also nicht aufgelöst (Fiktion)";
        }

        /// <summary>
        /// Grundlagenzeilen zu einer Festschreibung, fertig geordnet und geschönt:
        ///   1. Reihenfolge: Träger nach Name, dann nach Nummer.
        ///   2. Träger-Anzeigename.
        ///   3. Fingerabdruck gekürzt für die Spalte, voll für die Volltextansicht.
        /// </summary>
        private static IReadOnlyList<EuerGrundlagenAnsichtZeile> Grundlagenzeilen(
            int festschreibungId,
            IReadOnlyDictionary<int, List<EuerFestschreibungZeile>>? grundlagen)
        {
            // A missing dictionary, a missing key and a null list all yield an empty list. A row
            // without supplied basis lines therefore shows no basis lines, not an error.
            if (grundlagen == null
                || !grundlagen.TryGetValue(festschreibungId, out var zeilen)
                || zeilen == null)
            {
                return Array.Empty<EuerGrundlagenAnsichtZeile>();
            }

            return zeilen
                .Where(z => z != null)
                .OrderBy(z => z.Traeger, StringComparer.Ordinal)
                .ThenBy(z => z.TraegerId)
                .Select(z => new EuerGrundlagenAnsichtZeile
                {
                    Traeger       = Traegername(z.Traeger),
                    TraegerId     = Zahl(z.TraegerId),
                    Fingerabdruck = Gekuerzt(z.InhaltFingerabdruck),
                    FingerabdruckVoll = (z.InhaltFingerabdruck ?? string.Empty).Trim(),
                })
                .ToList();
        }

        /// <summary>
        /// Trägerkennung → Anzeigename; zugeordnet über EuerTraegerText. Ein unbekannter Wert
        /// wird ausgewiesen, nicht verschluckt.
        /// </summary>
        private static string Traegername(string roh)
        {
            // Unrecognised carrier codes are shown with their raw trimmed text, so bad data stays
            // visible.
            var traeger = EuerTraegerText.Zu(roh);
            if (traeger == null)
            {
                return "unbekannter Träger: " + (roh ?? string.Empty).Trim();
            }

            // Every recognised value not listed here falls through to "Zahlungsvorgang".
            return traeger switch
            {
                EuerFeststellungTraeger.Zuordnung => "Zuordnung",
                EuerFeststellungTraeger.Anlagegut => "Anlagegut",
                EuerFeststellungTraeger.Beleg     => "Eingangsbeleg",
                _                                 => "Zahlungsvorgang",
            };
        }

        /// <summary>Fingerabdruck kürzen — nur für die Übersicht, nie für den Nachweis.</summary>
        private static string Gekuerzt(string fingerabdruck)
        {
            // Null and whitespace-only values count as not recorded. Values of up to 12 characters
            // stay whole. A 64-character value becomes its first 12 characters followed by "…".
            var text = (fingerabdruck ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return NichtFestgehalten;
            }
            return text.Length <= FingerabdruckKurz
                ? text
                : text.Substring(0, FingerabdruckKurz) + "…";
        }

        private static string Zahl(int wert)  => wert.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// The format is fixed as dd.MM.yyyy with the invariant culture, so the output does not
        /// depend on the machine locale; e.g. 31.12.2023.
        /// </summary>
        private static string Tag(DateTime wert) => wert.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }
}
