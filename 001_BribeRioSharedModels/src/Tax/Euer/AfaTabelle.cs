namespace BribeRio.SharedModels.Tax.Euer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Bundeseinheitliches Verzeichnis der allgemein verwendbaren Anlagegüter. Das
    /// Verzeichnis veröffentlicht für jedes Anlagegut eine <b>amtliche</b> Nutzungsdauer.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Lizenz.</b> Datenlizenz Deutschland – Namensnennung – Version 2.0 (dl-de/by-2-0),
    /// Quelle: Bundesministerium der Finanzen. Die Fundstelle wird je Zeile mitgeführt und vom
    /// Herkunftshinweis (<see cref="Herkunft"/>) genannt.
    /// </para>
    /// </remarks>
    public static class AfaTabelle
    {
        /// <summary>Name der eingebetteten CSV-Ressource im <c>BribeRio.SharedModels</c>-Assembly.</summary>
        public const string ResourceName = "BribeRio.Euer.AfaTabelleAv.csv";

        public const string Herkunft = "Quelle: BMF, AfA-Tabelle für die allgemein verwendbaren Anlagegüter (AfA-Tabelle AV), " +
                                       "Datenlizenz Deutschland – Namensnennung – Version 2.0 (dl-de/by-2-0)";

        /// <summary>Anlagenteil für Fahrzeuge (Fundstelle 4), Anlage AV – EÜR.</summary>
        public const string AbschnittFahrzeuge = "4";

        /// <summary>Der komplette Akt, Datei-Reihenfolge. Einmalig gelesen.</summary>
        public static IReadOnlyList<AfaTabellenEintrag> Alle => Geladen.Value;

        /// <summary>
        /// Schlägt einen Anlagegut-Text im Verzeichnis nach: das nach dem Falten gleichlautende Stichwort.
        /// </summary>
        public static AfaTabellenEintrag Eintrag(string typ)
        {
            // Null or blank text returns null without reading the table, so the resource is not
            // loaded for such a call.
            if (string.IsNullOrWhiteSpace(typ)) return null;
            var gefaltet = Falte(typ);
            // When nothing matches, FirstOrDefault yields the default tuple, whose Eintrag is
            // null. If several keywords fold to the same text, the first in file order wins.
            return Index.Value.FirstOrDefault(x => x.Gefaltet == gefaltet).Eintrag;
        }

        /// <summary>Der Anlagenteil des Eintrags (Fundstelle 1–8).</summary>
        public static string Abschnitt(AfaTabellenEintrag eintrag)
        {
            if (eintrag == null) throw new System.ArgumentNullException(nameof(eintrag));
            // The section is the text before the first dot of the Fundstelle, e.g. "4.2.1" gives
            // "4", which matches AbschnittFahrzeuge.
            return eintrag.Fundstelle.Split('.')[0].Trim();
        }

        /// <summary>
        /// Every query word must occur in an entry. Hits rank by their worst word stage, then by
        /// the sum of stages, then by shorter folded text, then by ordinal text, so the same input
        /// always gives the same order. Example: "stuhl" puts "Stuhl" (stage 0) ahead of
        /// "Schreibtischstuhl" (stage 2).
        /// </summary>
        public static IReadOnlyList<AfaTabellenEintrag> Suche(string text, int hoechstens = 12)
        {
            // A non-positive limit, or text without any letter or digit, returns an empty list.
            if (hoechstens <= 0) return Array.Empty<AfaTabellenEintrag>();
            var woerter = Woerter(Falte(text));
            if (woerter.Count == 0) return Array.Empty<AfaTabellenEintrag>();
            var treffer = new List<(AfaTabellenEintrag E, int Schlechtestes, int Summe, string Hinweg)>();
            foreach (var x in Index.Value)
            {
                int schlechtestes = 0, summe = 0;
                bool vollstaendig = true;
                foreach (var w in woerter)
                {
                    var stufe = Stufe(x.Gefaltet, w);
                    // One missing word drops the entry, so the search is an AND over all words.
                    if (stufe < 0) { vollstaendig = false; break; }
                    schlechtestes = Math.Max(schlechtestes, stufe);
                    summe += stufe;
                }
                if (vollstaendig)
                    treffer.Add((x.Eintrag, schlechtestes, summe, x.Gefaltet));
            }
            return treffer.OrderBy(t => t.Schlechtestes)
                .ThenBy(t => t.Summe)
                .ThenBy(t => t.Hinweg.Length)
                .ThenBy(t => t.Hinweg, StringComparer.Ordinal)
                .Take(hoechstens)
                .Select(t => t.E)
                .ToList();
        }

        /// <summary>
        /// Liest das Verzeichnis. Zeilen, deren Nutzungsdauer keine positive ganze Zahl ist, und
        /// Kopfzeilen werden übergangen; ein fehlendes Feld führt nicht zum Abbruch.
        /// </summary>
        public static IReadOnlyList<AfaTabellenEintrag> Lies(string text)
        {
            var ergebnis = new List<AfaTabellenEintrag>();
            if (string.IsNullOrEmpty(text)) return ergebnis;
            using var leser = new StringReader(text);
            string zeile;
            bool erste = true;
            while ((zeile = leser.ReadLine()) != null)
            {
                // A byte order mark is stripped so that the header and the first row are still
                // recognised when raw file text is passed in.
                if (zeile.Length > 0 && zeile[0] == '\uFEFF') zeile = zeile.Substring(1);
                // Comment lines are skipped before the header check, so comments above the header
                // do not use up the single header chance.
                if (string.IsNullOrWhiteSpace(zeile) || zeile.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                // Only the first remaining line may be a header. A header-like line further down
                // is parsed like a row.
                if (erste)
                {
                    erste = false;
                    if (zeile.StartsWith("anlagegut;", StringComparison.OrdinalIgnoreCase)) continue;
                }
                var felder = Felder(zeile);
                // Rows with fewer than seven fields are dropped, and extra fields are ignored.
                if (felder.Count < 7) continue;
                // NumberStyles.None accepts plain digits only, so "+5", "5,0" or "1.000" skip the
                // row.
                if (!int.TryParse(felder[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var nutzungsdauer))
                    continue;
                if (nutzungsdauer <= 0) continue;
                var anlagegut = felder[0].Trim();
                if (anlagegut.Length == 0) continue;
                // An empty seventh field is stored as null, not as an empty string.
                var ziff = felder[6].Trim();
                ergebnis.Add(new AfaTabellenEintrag(
                    anlagegut, nutzungsdauer, felder[2].Trim(), felder[3].Trim(), felder[4].Trim(),
                    string.Equals(felder[5].Trim(), "ja", StringComparison.OrdinalIgnoreCase),
                    ziff.Length == 0 ? null : ziff));
            }
            return ergebnis;
        }

        /// <summary>
        /// Faltet Groß-/Kleinschreibung, Umlaute und ß zu einer vergleichbaren Zeichenkette.
        /// </summary>
        public static string Falte(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Lowercasing first lets capital umlauts fold too: "Büro" and "BÜRO" both give
            // "buero".
            var kleingeschrieben = text.ToLowerInvariant();
            var ergebnis = new StringBuilder(kleingeschrieben.Length + 4);
            foreach (var zeichen in kleingeschrieben)
            {
                switch (zeichen)
                {
                    case 'ä': ergebnis.Append("ae"); break;
                    case 'ö': ergebnis.Append("oe"); break;
                    case 'ü': ergebnis.Append("ue"); break;
                    case 'ß': ergebnis.Append("ss"); break;
                    default: ergebnis.Append(zeichen); break;
                }
            }
            return ergebnis.ToString();
        }

        /// <summary>Beste Trefferstufe eines Wortes im gefalteten Text (-1: ohne Treffer).</summary>
        /// <remarks>
        /// 0: das Wort steht am Textanfang. 1: Wortanfang mitten im Text, nach einem Zeichen, das
        /// weder Buchstabe noch Ziffer ist. 2: Wort im Innern (<i>Stuhl</i> in <i>Schreibtischstuhl</i>).
        /// </remarks>
        private static int Stufe(string gefaltet, string wort)
        {
            int beste = -1;
            for (var fundstelle = gefaltet.IndexOf(wort, StringComparison.Ordinal);
                 fundstelle >= 0;)
            {
                var stufe = fundstelle == 0 ? 0 : char.IsLetterOrDigit(gefaltet[fundstelle - 1]) ? 2 : 1;
                if (beste < 0 || stufe < beste) beste = stufe;
                if (beste == 0) break;
                // The search advances by one character so that overlapping occurrences are checked
                // as well. It stops early at stage 0 because no stage ranks better.
                fundstelle = gefaltet.IndexOf(wort, fundstelle + 1, StringComparison.Ordinal);
            }
            return beste;
        }

        /// <summary>Wörter eines gefalteten Textes für den Index: Buchstaben und Ziffern.</summary>
        /// <remarks>
        /// Satzzeichen <b>und Leerraum</b> trennen. Ziffern bleiben für Maschinentypen. Umlaute sind hier
        /// bereits gefaltet.
        /// </remarks>
        private static List<string> Woerter(string gefaltet)
        {
            var ergebnis = new List<string>();
            var puffer = new StringBuilder();
            foreach (var zeichen in gefaltet)
            {
                if (char.IsLetterOrDigit(zeichen)) puffer.Append(zeichen);
                else if (puffer.Length > 0) { ergebnis.Add(puffer.ToString()); puffer.Clear(); }
            }
            if (puffer.Length > 0) ergebnis.Add(puffer.ToString());
            return ergebnis;
        }

        /// <summary>
        /// Trennt eine Zeile RFC-4180-artig am Semikolon; <c>""</c> im Feld steht für ein
        /// Anführungszeichen.
        /// </summary>
        private static List<string> Felder(string zeile)
        {
            var felder = new List<string>();
            var puffer = new StringBuilder();
            bool imFeld = false;
            for (int i = 0; i < zeile.Length; i++)
            {
                var zeichen = zeile[i];
                if (imFeld)
                {
                    // Inside quotes, a doubled quote is a literal quote and any other quote ends
                    // the quoting. A semicolon inside quotes stays in the field.
                    if (zeichen == '"')
                    {
                        if (i + 1 < zeile.Length && zeile[i + 1] == '"')
                        {
                            puffer.Append('"');
                            i++;
                        }
                        else imFeld = false;
                    }
                    else puffer.Append(zeichen);
                }
                else if (zeichen == '"')
                {
                    // Quoting may start anywhere in a field, and the text around the quotes is
                    // kept, e.g. a"b;c"d gives ab;cd.
                    imFeld = true;
                }
                else if (zeichen == ';')
                {
                    felder.Add(puffer.ToString());
                    puffer.Clear();
                }
                else puffer.Append(zeichen);
            }
            // The last field is always added, so every line yields at least one field and a
            // trailing semicolon adds an empty one.
            felder.Add(puffer.ToString());
            return felder;
        }

        private static string LiesRessource()
        {
            // A missing resource throws. Lazy caches that exception, so every later access to the
            // table rethrows it.
            using var strom = typeof(AfaTabelle).Assembly.GetManifestResourceStream(ResourceName)
                              ?? throw new InvalidOperationException(
                                  "AfA-Tabelle fehlt in BribeRio.SharedModels (" + ResourceName + ").");
            using var leser = new StreamReader(strom, Encoding.UTF8);
            return leser.ReadToEnd();
        }

        private static readonly Lazy<IReadOnlyList<AfaTabellenEintrag>> Geladen =
            new Lazy<IReadOnlyList<AfaTabellenEintrag>>(() => Lies(LiesRessource()));

        /// <summary>
        /// The index keeps the file order of Geladen, and that order decides the winner in Eintrag.
        /// </summary>
        private static readonly Lazy<(AfaTabellenEintrag Eintrag, string Gefaltet)[]> Index =
            new Lazy<(AfaTabellenEintrag, string)[]>(() =>
                Geladen.Value.Select(e => (e, Falte(e.Anlagegut))).ToArray());
    }
}
