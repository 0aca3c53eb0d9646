using System;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Liest einen im Feld eingetragenen Zahlenwert (Menge, Preis, Betrag, Prozent) –
    /// deutsche Schreibweise mit Komma als Dezimaltrenner, Punkt als Tausendertrenner,
    /// Vorzeichen und üblicher Zusatz wie „15,0 %“ oder „10 €“.
    /// </summary>
    public static class BelegZahlEingabe
    {
        /// <summary>Übliche Zusätze, die man hinter/vor eine Zahl schreibt und die beim Lesen wegfallen.</summary>
        private static readonly string[] Zusaetze = { "%", "€", "EUR" };

        /// <summary>
        /// Komma ist die deutsche Schreibweise, der Punkt gilt zugleich als lesbar – die
        /// andere Trennerrolle bestimmt sich dann stimmig (alle Gruppen zu je drei Ziffern),
        /// sonst muss sie sich aus der Stellung und aus ausreichenden Ziffern ergeben.
        /// </summary>
        public static bool VersuchLese(string text, out decimal wert)
        {
            // Null, empty or blank input counts as read, with the value 0. Callers that must tell
            // blank from zero have to check for blank text first.
            wert = 0m;
            string t = (text ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                return true;
            }

            // Only one leading sign is stripped. A lone "-" or "+" leaves nothing and fails, and a
            // second sign fails the character check.
            bool negativ = t[0] == '-';
            if (t[0] == '-' || t[0] == '+')
            {
                t = t.Substring(1);
            }

            if (t.Length == 0)
            {
                return false;
            }

            // Erlaubt sind nur Ziffern und die zwei Trenner – sonst gilt das Feld als unlesbar.
            if (t.Any(z => !char.IsDigit(z) && z != '.' && z != ','))
            {
                return false;
            }

            int anzahlPunkte = t.Count(z => z == '.');
            int anzahlKommata = t.Count(z => z == ',');
            string ganz, gebrochen;

            if (anzahlPunkte == 0 && anzahlKommata == 0)
            {
                ganz = t;
                gebrochen = string.Empty;
            }
            else if (anzahlPunkte > 0 && anzahlKommata > 0)
            {
                // Beides gesetzt: der zuletzt gesetzte Trenner ist der Dezimaltrenner, der andere
                // muss als Tausendertrenner gruppengerecht liegen.
                char dezimal = t.LastIndexOf('.') > t.LastIndexOf(',') ? '.' : ',';
                char tausender = dezimal == '.' ? ',' : '.';
                // The last-placed separator must occur exactly once, so "1,2.3,4" fails while
                // "1.234,56" and "1,234.56" both give 1234.56.
                if (t.Count(z => z == dezimal) != 1)
                {
                    return false;
                }
                int stelle = t.IndexOf(dezimal);
                ganz = t.Substring(0, stelle);
                gebrochen = t.Substring(stelle + 1);
                // Thousands grouping is checked only left of the decimal separator: "12.34,5"
                // fails because "34" has two digits.
                if (!GruppenStimmen(ganz, tausender))
                {
                    return false;
                }
                ganz = ganz.Replace(tausender.ToString(), string.Empty);
            }
            else
            {
                char zeichen = anzahlPunkte > 0 ? '.' : ',';
                // A single dot or comma is always the decimal separator, so "1.234" reads as
                // 1.234, not 1234.
                if (t.Count(z => z == zeichen) == 1)
                {
                    int stelle = t.IndexOf(zeichen);
                    ganz = t.Substring(0, stelle);
                    gebrochen = t.Substring(stelle + 1);
                }
                else
                {
                    // Mehrfacher Trenner desselben Zeichens ist nur als Tausendertrennung denkbar.
                    if (!GruppenStimmen(t, zeichen))
                    {
                        return false;
                    }
                    // "1.234.567" and "1,234,567" both read as 1234567 with no fraction.
                    ganz = t.Replace(zeichen.ToString(), string.Empty);
                    gebrochen = string.Empty;
                }
            }

            // Missing parts become "0": ".5" reads as 0.5, "5," as 5 and a lone "," as 0.
            if (ganz.Length == 0)
            {
                ganz = "0";
            }
            if (gebrochen.Length == 0)
            {
                gebrochen = "0";
            }

            // Rejoining with "." and parsing in the invariant culture keeps the result independent
            // of the current culture. A value beyond the decimal range fails here.
            if (!decimal.TryParse(ganz + "." + gebrochen, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out decimal betrag))
            {
                return false;
            }

            wert = negativ ? -betrag : betrag;
            return true;
        }

        public static decimal? LiesOderNull(string text)
        {
            // Unlike VersuchLese, blank text gives null rather than 0.
            return !string.IsNullOrWhiteSpace(text) && VersuchLese(text, out decimal wert)
                ? wert
                : (decimal?)null;
        }

        /// <summary>
        /// Streicht Zusätze am Rand (vor wie hinter der Zahl), damit „15,0 %“ und „10 €“
        /// sich wie „15,0“ und „10“ lesen lassen. Eingeschobene Lücken bleiben.
        /// </summary>
        public static string OhneZusatz(string text)
        {
            string t = (text ?? string.Empty).Trim();
            bool gewechselt;
            // Repeats until nothing more is stripped, so stacked affixes such as "EUR 10 €" or "10
            // % %" all fall away, in any letter case.
            do
            {
                gewechselt = false;
                foreach (string zusatz in Zusaetze)
                {
                    if (t.StartsWith(zusatz, StringComparison.OrdinalIgnoreCase))
                    {
                        t = t.Substring(zusatz.Length).Trim();
                        gewechselt = true;
                    }

                    if (t.EndsWith(zusatz, StringComparison.OrdinalIgnoreCase))
                    {
                        t = t.Substring(0, t.Length - zusatz.Length).Trim();
                        gewechselt = true;
                    }
                }
            }
            while (gewechselt && t.Length > 0);

            // Ein Wort am Ende (auch mit Punkt dahinter, etwa „15 Stunden.“) fällt weg,
            // sofern davor eine Ziffer steht.
            int ende = t.Length;
            // A trailing period only moves the word end. If no word precedes it, the period stays
            // and "15." reads as 15.
            if (ende > 0 && t[ende - 1] == '.')
            {
                ende--;
            }

            int wortbeginn = ende;
            while (wortbeginn > 0 && char.IsLetter(t[wortbeginn - 1]))
            {
                wortbeginn--;
            }

            // Only one trailing word is removed, and only after a digit: "15Stk" gives "15", "15
            // kg netto" keeps "15 kg", and text without a leading number stays unchanged.
            if (wortbeginn < ende)
            {
                string nummer = t.Substring(0, wortbeginn).TrimEnd();
                if (nummer.Length > 0 && char.IsDigit(nummer[nummer.Length - 1]))
                {
                    t = nummer;
                }
            }

            return t;
        }

        /// <summary>True, wenn das Feld einen Text enthält, der sich nicht als Zahl lesen lässt.</summary>
        public static bool IstUnlesbar(string text)
        {
            // Blank text is not unreadable.
            return !string.IsNullOrWhiteSpace(text) && LiesOderNull(OhneZusatz(text)) == null;
        }

        /// <summary>
        /// Schreibt einen Wert mit fester Stellenzahl in der angegebenen Kultur.
        /// </summary>
        public static string Schreibe(decimal wert, int nachkommastellen, CultureInfo kultur)
        {
            return wert.ToString("F" + nachkommastellen, kultur);
        }

        /// <summary>
        /// Schreibt einen Wert so knapp wie möglich: von <paramref name="mindestens"/> bis
        /// unter <paramref name="hoechstens"/> Stellen die erste, an der der Wert aufgeht,
        /// sonst mit <paramref name="hoechstens"/> Stellen. So steht „20,0000“ bei zwei
        /// Mindeststellen als „20,00“.
        /// </summary>
        public static string SchreibeKnapp(decimal wert, int hoechstens, int mindestens, CultureInfo kultur)
        {
            // With mindestens 2 and hoechstens 4, 0.125 does not survive rounding to two places
            // and is written "0,125". If mindestens is not below hoechstens, hoechstens places are
            // used.
            for (int stellen = mindestens; stellen < hoechstens; stellen++)
            {
                if (decimal.Round(wert, stellen, MidpointRounding.AwayFromZero) == wert)
                {
                    return Schreibe(wert, stellen, kultur);
                }
            }

            return Schreibe(wert, hoechstens, kultur);
        }

        private static bool GruppenStimmen(string text, char trenner)
        {
            // The first group needs one to three digits and every later one exactly three. A
            // leading separator leaves an empty first group and fails.
            string[] gruppen = text.Split(trenner);
            if (gruppen.Length < 2)
            {
                return true;
            }

            if (gruppen[0].Length < 1 || gruppen[0].Length > 3)
            {
                return false;
            }

            return gruppen.Skip(1).All(teil => teil.Length == 3);
        }
    }
}
