/*
 * Parses amounts typed with either point or comma as the decimal mark and optional thousands
 * grouping, and formats decimals back with a chosen number of places. VersuchLese strips a sign,
 * decides which character is the decimal mark, checks grouping with GruppenStimmen, removes it and
 * hands an invariant-culture "int.frac" string to decimal.TryParse. LiesOderNull builds on
 * VersuchLese; SchreibeKnapp builds on Schreibe.
 */
using System.Globalization;

namespace BribeRio.SharedModels.Buchhaltung
{
    public static class BelegZahlEingabe
    {
        /// <summary>
        /// Blank or whitespace input succeeds with wert 0, so callers cannot tell blank from zero
        /// here; LiesOderNull makes that distinction.
        /// </summary>
        public static bool VersuchLese(string? text, out decimal wert)
        {
            wert = 0m;
            var eingabe = (text ?? string.Empty).Trim();
            if (eingabe.Length == 0)
            {
                return true;
            }

            // Only one leading sign is removed, so "--5" leaves "-5" and then fails the character
            // check below.
            var negativ = eingabe[0] == '-';
            if (eingabe[0] == '+' || eingabe[0] == '-')
            {
                eingabe = eingabe.Substring(1);
            }

            // A lone sign such as "-" is rejected rather than read as 0.
            if (eingabe.Length == 0)
            {
                return false;
            }

            // Anything but digits, points and commas fails, including inner spaces like "1 000"
            // and exponents.
            if (eingabe.Any(z => !char.IsDigit(z) && z != '.' && z != ','))
            {
                return false;
            }

            var anzPunkte = eingabe.Count(z => z == '.');
            var anzKommas = eingabe.Count(z => z == ',');

            string ganzTeil;
            string nachTeil;
            if (anzPunkte == 0 && anzKommas == 0)
            {
                ganzTeil = eingabe;
                nachTeil = string.Empty;
            }
            else if (anzPunkte > 0 && anzKommas > 0)
            {
                // Das Zeichen, das rechts steht, ist das Dezimalzeichen, das andere die Gruppierung
                var dezimal = eingabe.LastIndexOf('.') > eingabe.LastIndexOf(',') ? '.' : ',';
                var gruppe = dezimal == '.' ? ',' : '.';
                // E.g. "1.234,56": comma is rightmost, so ganzTeil "1.234" and nachTeil "56" give
                // 1234.56. "1.234,5,6" fails because the comma occurs twice.
                if (eingabe.Count(z => z == dezimal) != 1)
                {
                    return false;
                }

                var pos = eingabe.IndexOf(dezimal);
                ganzTeil = eingabe.Substring(0, pos);
                nachTeil = eingabe.Substring(pos + 1);
                // Grouping is checked only in the integer part; the fractional part cannot contain
                // the group character, because the single decimal mark stands right of every group
                // mark.
                if (!GruppenStimmen(ganzTeil, gruppe))
                {
                    return false;
                }

                ganzTeil = ganzTeil.Replace(gruppe.ToString(), string.Empty);
            }
            else
            {
                // Genau ein Zeichen, taucht es genau einmal auf, ist es das Dezimalzeichen,
                // 210.40 bleibt also 210,40 und nicht 210.400
                var zeichen = anzPunkte > 0 ? '.' : ',';
                // A single occurrence is always the decimal mark, so "1.234" reads as 1.234, not
                // 1234.
                if (eingabe.Count(z => z == zeichen) == 1)
                {
                    var pos = eingabe.IndexOf(zeichen);
                    ganzTeil = eingabe.Substring(0, pos);
                    nachTeil = eingabe.Substring(pos + 1);
                }
                else
                {
                    // Repeats mean grouping: "1.234.567" gives 1234567, while "12.34.5" fails.
                    if (!GruppenStimmen(eingabe, zeichen))
                    {
                        return false;
                    }

                    ganzTeil = eingabe.Replace(zeichen.ToString(), string.Empty);
                    nachTeil = string.Empty;
                }
            }

            // ",5" leaves an empty integer part, read as 0.5; "5," leaves an empty fraction, read
            // as 5.0.
            if (ganzTeil.Length == 0)
            {
                ganzTeil = "0";
            }

            if (nachTeil.Length == 0)
            {
                nachTeil = "0";
            }

            // Only the decimal point is allowed here because sign and grouping are already
            // handled; parsing still fails for magnitudes beyond the decimal range.
            if (!decimal.TryParse(
                ganzTeil + "." + nachTeil,
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var betrag))
            {
                return false;
            }

            wert = negativ ? -betrag : betrag;
            return true;
        }

        /// <summary>
        /// Unlike VersuchLese, blank input gives null, and so does unparseable input.
        /// </summary>
        public static decimal? LiesOderNull(string? text) =>
            !string.IsNullOrWhiteSpace(text) && VersuchLese(text, out var wert) ? wert : null;

        /// <summary>
        /// Zeigt den Wert mit so wenigen Nachkommastellen wie möglich, aber mindestens und höchstens
        /// der angegebenen Zahl, ohne dass etwas verloren geht, etwa 8.50 statt 8.5000
        /// </summary>
        public static string SchreibeKnapp(decimal wert, int hoechstens, int mindestens, CultureInfo kultur)
        {
            // The first place count that rounds without change wins, e.g. 8.5 with mindestens 2
            // and hoechstens 4 gives "8.50". If mindestens is not below hoechstens, the loop is
            // skipped.
            for (var stellen = mindestens; stellen < hoechstens; stellen++)
            {
                if (Math.Round(wert, stellen, MidpointRounding.AwayFromZero) == wert)
                {
                    return Schreibe(wert, stellen, kultur);
                }
            }

            // No shorter form is exact, so the value is shown with hoechstens places and further
            // digits are cut off by the format.
            return Schreibe(wert, hoechstens, kultur);
        }

        /// <summary>
        /// "F" uses the culture's decimal separator and writes no group separators.
        /// </summary>
        public static string Schreibe(decimal wert, int nachkommastellen, CultureInfo kultur) =>
            wert.ToString("F" + nachkommastellen, kultur);

        /// <summary>
        /// No separator passes; otherwise the first group needs 1–3 digits and every later group
        /// exactly 3, e.g. "12.345.678".
        /// </summary>
        private static bool GruppenStimmen(string text, char trenner)
        {
            // 1.234 geht, 12.34 geht nicht, 1.23.456 nicht
            var teile = text.Split(trenner);
            if (teile.Length < 2)
            {
                return true;
            }

            if (teile[0].Length < 1 || teile[0].Length > 3)
            {
                return false;
            }

            return teile.Skip(1).All(teil => teil.Length == 3);
        }
    }
}
