/*
 * Parses pickup time windows from text into records that hold HH:mm strings. Lies returns either
 * every window or none.
 */
using System.Collections.Generic;
using System.Globalization;

namespace BribeRio.SharedModels.Versand
{
    /// <summary>
    /// Ein Abhol-Zeitfenster im Format <c>HH:mm</c>.
    /// </summary>
    public sealed record PickupZeitfenster(string Von, string Bis)
    {
        /// <summary>
        /// The text is split on these characters, empty pieces are dropped and each piece is
        /// trimmed.
        /// </summary>
        private static readonly char[] Trenner = { ',', ';', '\n', '\r' };
        private static readonly char[] Striche = { '-', '–', '—' };

        /// <summary>
        /// Liest Zeitfenster aus dem Textformat ("HH:mm-HH:mm", auch mehrere Zeitfenster mit Komma, Semikolon oder Zeilenumbruch getrennt).
        /// </summary>
        public static bool Lies(string? text, out List<PickupZeitfenster> fenster)
        {
            fenster = new List<PickupZeitfenster>();
            foreach (var teil in (text ?? "").Split(Trenner,
                         StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // A piece must split into exactly two sides at a hyphen, en dash or em dash, so
                // "8:00–12:30" gives "8:00" and "12:30".
                var seiten = teil.Split(Striche, StringSplitOptions.TrimEntries);
                if (seiten.Length != 2 ||
                    Uhrzeit(seiten[0]) is not { } von ||
                    Uhrzeit(seiten[1]) is not { } bis ||
                    von >= bis)
                {
                    // One bad piece, such as an unreadable time or a start not before its end,
                    // empties the whole list.
                    fenster.Clear();
                    return false;
                }
                // Hours are padded to two digits, so "8:00" becomes "08:00".
                fenster.Add(new PickupZeitfenster(
                    von.ToString(@"hh\:mm", CultureInfo.InvariantCulture),
                    bis.ToString(@"hh\:mm", CultureInfo.InvariantCulture)));
            }
            // Null or empty text still yields true, with an empty list.
            return true;
        }

        /// <summary>
        /// Accepts h:mm or hh:mm and keeps only results below one day; anything else gives null.
        /// </summary>
        static TimeSpan? Uhrzeit(string text)
            => TimeSpan.TryParseExact(text, new[] { @"h\:mm", @"hh\:mm" },
                   CultureInfo.InvariantCulture, out var ts) && ts < TimeSpan.FromDays(1)
                ? ts : null;
    }
}
