using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BribeRio.SharedModels.Rechnen;

namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>Ein nicht bestandener Prüfpunkt — der Schlüssel ist der ohne Präfix (<c>Purchasing.Quick.*</c>).</summary>
    public readonly record struct SchnellEinkaufFehler(SchnellEinkaufFeld Feld, string Schluessel);

    /// <summary>Ein Einkaufspreis netto und brutto — der führende Wert bestimmt über den Steuersatz den anderen.</summary>
    public readonly record struct SchnellEinkaufPreis(decimal Netto, decimal Brutto)
    {
        /// <summary>
        /// The net price leads and the gross price is derived from it. AusBrutto is the reverse.
        /// </summary>
        public static SchnellEinkaufPreis AusNetto(decimal netto, decimal mwstSatz)
            => new(netto, PreisUmrechnung.BruttoAusNetto(netto, mwstSatz));

        public static SchnellEinkaufPreis AusBrutto(decimal brutto, decimal mwstSatz)
            => new(PreisUmrechnung.NettoAusBrutto(brutto, mwstSatz), brutto);

        /// <summary>Der Preis nach einem Wechsel des Steuersatzes — der führende Wert bleibt, der andere wird neu gerechnet.</summary>
        public SchnellEinkaufPreis BeiSatzwechsel(decimal satzNeu, bool bruttoFuehrt)
            => bruttoFuehrt ? AusBrutto(Brutto, satzNeu) : AusNetto(Netto, satzNeu);
    }

    /// <summary>
    /// Die Ware-ist-da-Zeile in einem: Preis lesen, ausrechnen, prüfen — ohne Graphik und ohne Datenbank.
    /// </summary>
    public static class SchnellEinkaufRechner
    {
        /// <summary>
        /// Die Formatketten je Feld.
        /// </summary>
        public const string PreisFormat = "#,##0.00##";
        /// <summary>
        /// This allows zero to three decimals with grouping. For example, 1.23456 shows as "1,235"
        /// in de-DE.
        /// </summary>
        public const string MengeFormat = "#,##0.###";

        /// <summary>
        /// True only if the whole text reads as one number. The culture only settles a lone
        /// separator. On false, wert is 0.
        /// </summary>
        public static bool LiesZahl(string? text, CultureInfo kultur, out decimal wert)
        {
            wert = 0m;
            // A null culture falls back to the current culture.
            kultur ??= CultureInfo.CurrentCulture;

            // Leerzeichen, geschützte Leerzeichen und Hochkommas als Tausendertrenner fallen weg, ebenso Euro- und
            // Prozentzeichen.
            string b = new string((text ?? "")
                .Where(z => !char.IsWhiteSpace(z) && z != '\u00A0' && z != '\u202F' && z != '\'' && z != '’')
                .ToArray())
                .Replace("€", "")
                .Replace("EUR", "", StringComparison.OrdinalIgnoreCase)
                .Replace("%", "");

            // Input made only of spaces, currency or percent signs fails here.
            if (b.Length == 0)
                return false;

            bool minus = false;
            // Only one leading sign is taken, including the Unicode minus. A sign anywhere else
            // fails the character check below.
            if (b[0] is '-' or '+' or '−')
            {
                minus = b[0] == '-' || b[0] == '−';
                b = b[1..];
            }

            if (b.Length == 0 || b.Any(z => !char.IsAsciiDigit(z) && z != '.' && z != ','))
                return false;

            int punkte = b.Count(z => z == '.');
            int kommas = b.Count(z => z == ',');
            char? dezimal = null;
            if (punkte > 0 && kommas > 0)
            {
                // Beide da: das letzte ist der Dezimaltrenner, das andere der Tausendertrenner.
                dezimal = b.LastIndexOf('.') > b.LastIndexOf(',') ? '.' : ',';
                // For example, "1.234,56" gives ',' as the decimal separator. "1,234.5.6" fails
                // because the decimal character appears twice.
                if (b.Count(z => z == dezimal) > 1)
                    return false;
            }
            else if (punkte + kommas == 1)
            {
                // Eins da: nur mit genau drei Stellen dahinter, ein bis drei Stellen ohne führende Null davor und wenn
                // es nicht der Dezimaltrenner der Kultur ist, gilt es als Tausendertrenner.
                char getippt = punkte == 1 ? '.' : ',';
                // True when the typed character is the culture's decimal separator.
                bool codeIstPunkt = kultur.NumberFormat.NumberDecimalSeparator == getippt.ToString();
                int trenner = b.IndexOf(getippt);
                string vorher = b[..trenner];
                int nachher = b.Length - trenner - 1;
                // In en-US, "1.234" reads as 1.234. In de-DE it reads as 1234. "0,500" and
                // "1234,567" always take ',' as decimal, because of the leading zero or the four
                // digits before it.
                if (codeIstPunkt || nachher != 3 || vorher is ['0', ..] || vorher.Length is < 1 or > 3)
                    dezimal = getippt;
            }

            // Without a decimal separator, the whole string is the integer part.
            int dezimalV = dezimal is { } d ? b.IndexOf(d) : -1;
            string ganz = dezimalV < 0 ? b : b[..dezimalV];
            string bruch = dezimalV < 0 ? "" : b[(dezimalV + 1)..];

            if (bruch.Any(z => !char.IsAsciiDigit(z)))
                return false;

            string[] teile = ganz.Split('.', ',');
            // Groups must follow the 1–3 then exactly-3 pattern. "12.34.567" fails, and so does
            // "1,23.45".
            if (teile.Length > 1 && (teile[0].Length is < 1 or > 3 || teile.Skip(1).Any(g => g.Length != 3)))
                return false;

            string zahl = string.Concat(teile);
            // A lone "." or "," fails. ".5" reads as 0.5.
            if (zahl.Length == 0 && bruch.Length == 0)
                return false;

            // The string is rebuilt with '.' and parsed invariantly. Too many digits overflow
            // decimal and return false. The sign is applied only after a successful parse, and the
            // comparison is then always true.
            return decimal.TryParse((zahl.Length == 0 ? "0" : zahl) + (bruch.Length > 0 ? "." + bruch : ""),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out wert) && (wert = minus ? -wert : wert) == wert;
        }

        /// <summary>
        /// Prices always show two decimals and up to four. For example, 1234.5 becomes "1.234,50"
        /// in de-DE.
        /// </summary>
        public static string FormatierePreis(decimal preis, CultureInfo kultur) => preis.ToString(PreisFormat, kultur ?? CultureInfo.CurrentCulture);

        public static string FormatiereMenge(decimal menge, CultureInfo kultur) => menge.ToString(MengeFormat, kultur ?? CultureInfo.CurrentCulture);

        /// <summary>
        /// Die Summen der einen Position, gerechnet von <see cref="EinkaufSummenRechner"/>.
        /// </summary>
        public static EinkaufSummen Summen(decimal menge, SchnellEinkaufPreis preis, decimal mwstSatz)
            => EinkaufSummenRechner.Berechne(new[] { Position(menge, preis, mwstSatz) });

        public static EinkaufBestellPosition Position(decimal menge, SchnellEinkaufPreis preis, decimal mwstSatz)
            => new() { Menge = menge, EkPreisNetto = preis.Netto, EkPreisBrutto = preis.Brutto, MwstSatz = mwstSatz };

        /// <summary>
        /// Abweichung des neuen Preises vom bisherigen in Prozent, auf eine Nachkommastelle gerundet. <c>null</c> ohne
        /// bisherigen Preis oder bei negativem neuen Preis.
        /// </summary>
        public static decimal? AbweichungProzent(decimal neu, decimal bisher)
            => bisher <= 0m || neu < 0m ? null : Math.Round((neu - bisher) / bisher * 100m, 1, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Die Mehrwertsteuersätze zur Wahl — die üblichen Sätze, der des Artikels und ein gespeicherter, ohne
        /// negative und doppelte, absteigend sortiert.
        /// </summary>
        public static IReadOnlyList<decimal> Steuersaetze(decimal artikelSatz, decimal? gespeichert = null)
        {
            // The article rate or the saved rate may repeat a standard rate. Distinct drops the
            // duplicate. With article 7 and saved 16, the result is 19, 16, 7, 0. A negative
            // article rate is dropped.
            List<decimal> sätze = new() { 19m, 7m, 0m, artikelSatz };
            if (gespeichert is { } g)
                sätze.Add(g);
            return sätze.Where(s => s >= 0m).Distinct().OrderByDescending(s => s).ToList();
        }

        /// <summary>
        /// Die Prüfung vor dem Anlegen — die Fehler in Reihenfolge des Formulars von oben; leer heißt: alles da. Der
        /// Lagerort wird nur verlangt, wenn einer nötig ist.
        /// </summary>
        public static IReadOnlyList<SchnellEinkaufFehler> Pruefe(string? lieferantName, decimal? menge, decimal? ekNetto, bool lagerortNoetig, bool lagerortGewaehlt)
        {
            List<SchnellEinkaufFehler> fehler = new();

            if (string.IsNullOrWhiteSpace(lieferantName))
                fehler.Add(new(SchnellEinkaufFeld.Lieferant, "Purchasing.Quick.Validation.Supplier"));

            // A missing or zero quantity fails. A price of zero passes, but a negative one does
            // not.
            if (menge is not { } m || m <= 0m)
                fehler.Add(new(SchnellEinkaufFeld.Menge, "Purchasing.Quick.Validation.Quantity"));

            if (ekNetto is not { } e || e < 0m)
                fehler.Add(new(SchnellEinkaufFeld.EkPreis, "Purchasing.Quick.Validation.Price"));

            if (lagerortNoetig && !lagerortGewaehlt)
                fehler.Add(new(SchnellEinkaufFeld.Lagerort, "Purchasing.Quick.Validation.Location"));

            // Errors are added in form order from the top. Keep new checks in that order.
            return fehler;
        }

        /// <summary>
        /// Die Position, der dieser Eingang entspricht — die benannte zuerst, sonst die erste zum Produkt. <c>null</c>:
        /// der Eingang ist keiner Position zuzuordnen.
        /// </summary>
        public static EinkaufBestellPosition? WaehlePosition(IEnumerable<EinkaufBestellPosition>? positionen, int? positionId, int produktId)
        {
            // Null entries are skipped. A null sequence yields no match.
            List<EinkaufBestellPosition> liste = (positionen ?? Enumerable.Empty<EinkaufBestellPosition>()).Where(p => p is not null).ToList();
            // An id of 0 or less counts as not named. A named id that is not in the list falls
            // back to the product match.
            if (positionId is { } p && p > 0 && liste.FirstOrDefault(x => x.Id == p) is { } benannt)
                return benannt;
            // When several positions share the product, the first one is taken.
            return produktId > 0 ? liste.FirstOrDefault(x => x.ProduktId == produktId) : null;
        }

        /// <summary>
        /// ZerlegeNotiz reads what BaueNotiz writes. Changing either constant stops older notes
        /// from splitting.
        /// </summary>
        private const string BelegPraefix = "Beleg: ";
        private const string BelegTrenner = " — ";

        /// <summary>
        /// Die Notiz aus Belegnummer und Freitext (Gegenstück: <see cref="ZerlegeNotiz"/>). Ohne Belegnummer steht die
        /// Bemerkung allein.
        /// </summary>
        public static string BaueNotiz(string? belegNr, string? notiz)
        {
            string nr = (belegNr ?? "").Trim();
            string not = (notiz ?? "").Trim();

            // For example, ("A12", "Kiste") gives "Beleg: A12 — Kiste".
            if (nr.Length > 0 && not.Length > 0)
                return BelegPraefix + nr + BelegTrenner + not;
            // If both inputs are empty, the result is "".
            return nr.Length > 0 ? BelegPraefix + nr : not;
        }

        /// <summary>
        /// Nummer und Freitext aus der Notiz, wiedergewonnen — was nicht in dieses Muster passt, ist ein Freitext und
        /// steht unverändert. Die Gegenrichtung zu <see cref="BaueNotiz"/>.
        /// </summary>
        public static (string BelegNr, string Notiz) ZerlegeNotiz(string? notiz)
        {
            string roh = (notiz ?? "").Trim();
            // The comparison is ordinal and case-sensitive, so "beleg: x" stays free text.
            if (!roh.StartsWith(BelegPraefix, StringComparison.Ordinal))
                return ("", roh);

            string rest = roh[BelegPraefix.Length..];
            // The split is at the first separator, so a number that itself contains " — " is cut
            // there.
            int trenner = rest.IndexOf(BelegTrenner, StringComparison.Ordinal);
            return trenner >= 0
                ? (rest[..trenner].Trim(), rest[(trenner + BelegTrenner.Length)..].Trim())
                : (rest.Trim(), "");
        }

        /// <summary>
        /// Eine Adresse ohne Schema bekommt „https://" vorangestellt, damit der Link ohne Nacharbeit funktioniert. Ohne
        /// Punkt kein Link: ein Wort allein bleibt, wie es ist.
        /// </summary>
        public static string NormalisiereUrl(string? text)
        {
            string roh = (text ?? "").Trim();
            // Text that already has a scheme, or contains whitespace, is returned unchanged.
            if (roh.Length == 0 || roh.Contains("://", StringComparison.Ordinal) || roh.Any(char.IsWhiteSpace))
                return roh;

            string[] teile = roh.Split('/', '?', '#')[0].Split('.');
            return teile.Length >= 2 && teile.All(teil => teil.Length > 0 && teil.All(z => char.IsAsciiLetterOrDigit(z) || z == '-'))
                   && teile[^1].Length >= 2 && teile[^1].All(char.IsAsciiLetter)
                ? "https://" + roh
                : roh;
        }

        /// <summary>Kennung im Hostnamen und Bezeichnung der wiedererkannten Marktplätze.</summary>
        private static readonly (string Kennung, string Bezeichnung)[] Marktplaetze =
        {
            ("ebay-kleinanzeigen", "Kleinanzeigen"),
            ("kleinanzeigen", "Kleinanzeigen"),
            ("ebay", "eBay"),
            ("amazon", "Amazon"),
            ("amzn", "Amazon"),
            ("aliexpress", "AliExpress"),
            ("alibaba", "Alibaba"),
            ("otto", "Otto"),
            ("kaufland", "Kaufland"),
            ("etsy", "Etsy"),
            ("temu", "Temu"),
            ("mercateo", "Mercateo"),
            ("willhaben", "willhaben"),
            ("ricardo", "Ricardo"),
        };

        /// <summary>Eine Webadresse, wie sie in die Quelle getippt wird — ein ergänztes Schema zählt mit.</summary>
        public static bool IstWebadresse(string? text)
            => Webadresse(text) is not null;

        /// <summary>
        /// Only http and https with a dotted host count. Other schemes, such as ftp, give null.
        /// </summary>
        private static Uri? Webadresse(string? text)
            => Uri.TryCreate(NormalisiereUrl(text), UriKind.Absolute, out Uri? adresse)
               && (adresse.Scheme == Uri.UriSchemeHttp || adresse.Scheme == Uri.UriSchemeHttps) && adresse.Host.Contains('.')
                ? adresse : null;

        /// <summary>
        /// Der Marktplatz zur Webadresse der Quelle — <c>""</c> ohne einen.
        /// </summary>
        public static string PlattformAusUrl(string? url)
        {
            Uri? adresse = Webadresse(url);
            if (adresse is null)
                return "";

            string[] teile = adresse.Host.ToLowerInvariant().Split('.');
            foreach ((string kennung, string bezeichnung) in Marktplaetze)
                if (teile.Any(teil => teil == kennung))
                    return bezeichnung;
            return "";
        }

        /// <summary>Die bei Einkäufen üblichen Zahlungsarten.</summary>
        public static IReadOnlyList<string> Zahlungsarten { get; } = new[]
        {
            "Überweisung", "Bar", "PayPal", "Kreditkarte", "Lastschrift", "Auf Rechnung", "Sonstiges",
        };
    }
}
