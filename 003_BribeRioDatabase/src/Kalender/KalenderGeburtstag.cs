using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BribeRio.Database.Kalender
{
    /// <summary>
    /// Rein berechnete Geburtstagsregeln: Tag im Jahr (29.02. fällt in Nicht-Schaltjahren auf den
    /// 28.02.), Geburtsjahr aus der ReferenzId eines Geburtstags-Termins, Alter und das Lesen eines
    /// Geburtsdatums aus Freitext.
    /// </summary>
    public static class KalenderGeburtstag
    {
        private static readonly Regex NumerischDeutsch = new(@"(?<!\d)(\d{1,2})\.\s*(\d{1,2})\.?(?:\s*(\d{4}|\d{2}))?(?!\d)", RegexOptions.Compiled);
        private static readonly Regex NumerischIso = new(@"(?<!\d)(\d{4})-(\d{1,2})-(\d{1,2})(?!\d)", RegexOptions.Compiled);
        private static readonly Regex MitMonatsname = new(@"(?<!\d)(\d{1,2})\.?\s*([A-Za-zÄÖÜäöü]+)\.?(?:\s*(\d{4}))?", RegexOptions.Compiled);

        private static readonly string[] Monatsnamen =
        {
            "januar", "februar", "märz", "april", "mai", "juni",
            "juli", "august", "september", "oktober", "november", "dezember"
        };

        /// <summary>Der Geburtstag im angegebenen Jahr; ein Tag über dem Monatsende fällt auf den
        /// letzten Tag des Monats.</summary>
        public static DateTime TagImJahr(int jahr, int monat, int tag)
            => new DateTime(jahr, monat, Math.Min(tag, DateTime.DaysInMonth(jahr, monat)));

        /// <summary>Geburtsjahr aus der ReferenzId eines Geburtstags-Termins: ein Jahr (yyyy) oder ein
        /// Datum (yyyyMMdd); sonst unbekannt.</summary>
        public static int? Geburtsjahr(int referenzId)
        {
            int jahr = referenzId >= 10000101 ? referenzId / 10000 : referenzId;
            return jahr >= 1900 && jahr <= 9999 ? jahr : null;
        }

        /// <summary>Alter, das im angegebenen Jahr erreicht wird; unbekannt ohne Geburtsjahr oder
        /// für Jahre vor der Geburt.</summary>
        public static int? Alter(int? geburtsjahr, int jahr)
            => geburtsjahr is int g && jahr >= g ? jahr - g : null;

        /// <summary>
        /// Liest ein Geburtsdatum aus Freitext: "12.03.1980", "12.3.", "12.03.80", "1980-03-12" oder
        /// "12. März 1980". Zweistellige Jahre gehören ins laufende Jahrhundert, sofern sie nicht nach
        /// <paramref name="heute"/> liegen, sonst ins vorige. Ein Jahr nach heute gilt als unlesbar.
        /// </summary>
        public static bool TryLies(string freitext, DateTime heute, out int monat, out int tag, out int? jahr)
        {
            monat = 0;
            tag = 0;
            jahr = null;
            if (string.IsNullOrWhiteSpace(freitext))
            {
                return false;
            }

            string text = freitext.Trim();
            string? jahrText = null;
            Match m = NumerischIso.Match(text);
            if (m.Success)
            {
                jahrText = m.Groups[1].Value;
                monat = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                tag = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            }
            else if ((m = NumerischDeutsch.Match(text)).Success)
            {
                tag = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                monat = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                jahrText = m.Groups[3].Success ? m.Groups[3].Value : null;
            }
            else if ((m = MitMonatsname.Match(text)).Success && MonatAusName(m.Groups[2].Value) is int nr)
            {
                tag = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                monat = nr;
                jahrText = m.Groups[3].Success ? m.Groups[3].Value : null;
            }
            else
            {
                return false;
            }

            if (jahrText != null)
            {
                int j = int.Parse(jahrText, CultureInfo.InvariantCulture);
                if (jahrText.Length == 2)
                {
                    int jahrhundert = heute.Year / 100 * 100;
                    j = jahrhundert + j > heute.Year ? jahrhundert - 100 + j : jahrhundert + j;
                }
                jahr = j;
            }

            // Ohne Jahr wird gegen ein Schaltjahr geprüft, damit der 29.02. gilt.
            if (jahr > heute.Year || jahr < 1 || monat < 1 || monat > 12 || tag < 1
                || tag > DateTime.DaysInMonth(jahr ?? 2000, monat))
            {
                monat = 0;
                tag = 0;
                jahr = null;
                return false;
            }

            return true;
        }

        private static int? MonatAusName(string name)
        {
            string n = name.ToLowerInvariant().Replace("ae", "ä");
            if (n.Length < 3)
            {
                return null;
            }
            for (int i = 0; i < Monatsnamen.Length; i++)
            {
                if (Monatsnamen[i].StartsWith(n, StringComparison.Ordinal))
                {
                    return i + 1;
                }
            }
            return null;
        }
    }
}
