using System.Globalization;
using System.Text;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Eine Datenzeile der BOP-/OSS-Steuerdatei.
    /// </summary>
    public sealed class OssBopCsvZeile
    {
        /// <summary>
        /// Satzart der Zeile aus dem ersten Feld;
        /// ein Wert <c>0</c> bedeutet, dass das erste Feld nicht numerisch war.
        /// </summary>
        public int Satzart { get; init; }

        /// <summary>Alle Felder der Zeile in Kopfzeilen-Reihenfolge.</summary>
        public IReadOnlyList<string> Felder { get; init; } = Array.Empty<string>();

        /// <summary>Feld nach 0-basiertem Index; ausserhalb der Spanne leer.</summary>
        public string Feld(int index) => index < 0 || index >= Felder.Count ? string.Empty : Felder[index];
    }

    /// <summary>Gelesene BOP-/OSS-Steuerdatei.</summary>
    public sealed class OssBopCsvDatei
    {
        /// <summary>Erste Zeile mit den Feldnamen.</summary>
        public IReadOnlyList<string> Kopf { get; init; } = Array.Empty<string>();
        /// <summary>Alle Datenzeilen nach der Kopfzeile in Datei-Reihenfolge.</summary>
        public IReadOnlyList<OssBopCsvZeile> Zeilen { get; init; } = Array.Empty<OssBopCsvZeile>();
    }

    /// <summary>
    /// Minimaler RFC-4180-artiger Leser fuer die BOP-Steuerdateien.
    ///
    /// Unterstuetzt Anfuehrungszeichen, darin enthaltene Kommas und die <c>""</c>-Verdopplung.
    /// Zeilenenden <c>\r\n</c> und <c>\n</c> werden gleich behandelt.
    /// </summary>
    public static class OssBopCsvParser
    {
        /// <summary>
        /// Liest die gesamte Datei anhand ihrer eigenen Kopfzeile; Leerzeilen werden uebergangen,
        /// Felder bleiben unveraendert als Text erhalten.
        /// </summary>
        public static OssBopCsvDatei Lies(string csv)
        {
            // Null or empty text gives a file with no header and no rows, not an exception.
            if (string.IsNullOrEmpty(csv))
            {
                return new OssBopCsvDatei();
            }

            // Converting CRLF to LF first means a lone CR is kept inside the field text. Splitting
            // on newlines also breaks quoted fields that contain line breaks, and zero-length
            // lines are dropped before the header is chosen.
            var zeilen = csv.Replace("\r\n", "\n").Split('\n').Where(z => z.Length > 0).ToList();
            if (zeilen.Count == 0)
            {
                return new OssBopCsvDatei();
            }

            // The first non-empty line is always the header and never becomes a data row, even
            // when it looks like data.
            var kopf = Zerlege(zeilen[0]);
            var ergebnis = new List<OssBopCsvZeile>();
            foreach (var zeile in zeilen.Skip(1))
            {
                var felder = Zerlege(zeile);
                // Zerlege always returns at least one field for a non-null line, so this guard
                // only protects against a future change to it.
                if (felder.Count == 0)
                {
                    continue;
                }
                // A non-numeric or empty first field gives Satzart 0, so callers cannot tell such
                // a row apart from a row whose first field really is "0".
                var satzart = int.TryParse(felder[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
                ergebnis.Add(new OssBopCsvZeile { Satzart = satzart, Felder = felder });
            }
            return new OssBopCsvDatei { Kopf = kopf, Zeilen = ergebnis };
        }

        /// <summary>
        /// Zerlegt eine einzelne Zeile in ihre Felder.
        /// Innerhalb von Anfuehrungszeichen bleiben Kommas erhalten; <c>""</c> steht fuer ein einfaches <c>"</c>.
        /// </summary>
        public static IReadOnlyList<string> Zerlege(string zeile)
        {
            // A null line gives zero fields; any other line, even an empty one, gives at least one
            // field.
            var felder = new List<string>();
            if (zeile == null)
            {
                return felder;
            }

            var aktuell = new StringBuilder();
            var inAnf = false;
            for (var i = 0; i < zeile.Length; i++)
            {
                var c = zeile[i];
                if (inAnf)
                {
                    if (c == '"')
                    {
                        // Inside quotes, a doubled quote becomes one literal quote and the second
                        // character is skipped; a single quote closes the quoted section.
                        if (i + 1 < zeile.Length && zeile[i + 1] == '"')
                        {
                            aktuell.Append('"');
                            i++;
                        }
                        else
                        {
                            inAnf = false;
                        }
                    }
                    else
                    {
                        aktuell.Append(c);
                    }
                }
                else if (c == '"')
                {
                    // A quote outside quotes opens a quoted section even in the middle of a field,
                    // and the quote character itself is not kept. For example a"b,c"d gives the
                    // one field ab,cd.
                    inAnf = true;
                }
                else if (c == ',')
                {
                    felder.Add(aktuell.ToString());
                    aktuell.Clear();
                }
                else
                {
                    aktuell.Append(c);
                }
            }
            // The last field is added after the loop, so "a,b," gives three fields, the last of
            // them empty. An unclosed quote simply runs to the end of the line.
            felder.Add(aktuell.ToString());
            return felder;
        }
    }
}
