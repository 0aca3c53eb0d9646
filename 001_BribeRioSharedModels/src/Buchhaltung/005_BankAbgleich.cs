using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>Das Ergebnis der Zeilentrennung: was in die Sichtung kommt, was schon steht.</summary>
    public sealed class BankZeilenBefund
    {
        /// <summary>Noch nicht gebuchte Zeilen, in der Reihenfolge des Exports.</summary>
        public IReadOnlyList<BankTransaktionModel> Neue { get; init; } = Array.Empty<BankTransaktionModel>();

        /// <summary>Zeilen, die bereits gebucht sind.</summary>
        public IReadOnlyList<BankTransaktionModel> Bekannte { get; init; } = Array.Empty<BankTransaktionModel>();
    }

    /// <summary>
    /// Reine Regel der Dublettenpruefung im Bankabgleich. Eine Zeile ist dieselbe
    /// Zeile, wenn Tag, Betrag, Verwendungszweck, Auftraggeber und IBAN uebereinstimmen,
    /// ohne Rueckgriff auf die interne Kennung.
    /// </summary>
    public static class BankZeilenDublettenRegel
    {
        /// <summary>
        /// A unit separator is used so that text fields containing spaces or commas cannot run
        /// together into the same key.
        /// </summary>
        private const string Trenner = "\u001F";

        /// <summary>
        /// Schluessel eines Kontos: die IBAN ohne Leerzeichen, sonst der
        /// Kontoname, sonst "OHNE".
        /// </summary>
        public static string Kontoschluessel(string? iban, string? kontoname)
        {
            string ibanNorm = Normalisiere(iban);
            if (ibanNorm.Length > 0)
                return "IBAN:" + ibanNorm.Replace(" ", string.Empty);
            string nameNorm = Normalisiere(kontoname);
            return nameNorm.Length > 0 ? "NAME:" + nameNorm : "OHNE";
        }

        /// <summary>
        /// Der Zeilenschluessel aus Tag, Betrag, Verwendungszweck, Auftraggeber und IBAN.
        /// </summary>
        public static string Zeilenschluessel(BankTransaktionModel t)
        {
            if (t is null)
                return string.Empty;
            return string.Join(Trenner,
                t.Datum.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                t.Betrag.ToString("0.############################", CultureInfo.InvariantCulture),
                Normalisiere(t.Verwendungszweck),
                Normalisiere(t.Auftraggeber),
                Normalisiere(t.Iban));
        }

        /// <summary>
        /// Zaehlt die Zeilen der zwei Seiten gegeneinander: je Schluessel nur so
        /// viele schon bekannte Zeilen, wie schon Verbuchungen im Buch stehen.
        /// </summary>
        public static BankZeilenBefund Trenne(
            IEnumerable<BankTransaktionModel>? eingelesen,
            IEnumerable<BankTransaktionModel>? bereitsGebucht)
        {
            var neue = new List<BankTransaktionModel>();
            var bekannte = new List<BankTransaktionModel>();
            // Without imported rows, both lists are empty, whatever has been booked.
            if (eingelesen is null)
                return new BankZeilenBefund();

            var vorhanden = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var t in bereitsGebucht ?? Enumerable.Empty<BankTransaktionModel>())
            {
                if (t is null)
                    continue;
                var schluessel = Zeilenschluessel(t);
                // Counts how often each key is already booked, so identical real transactions on
                // the same day stay apart.
                vorhanden[schluessel] = vorhanden.TryGetValue(schluessel, out int c) ? c + 1 : 1;
            }

            var zaehler = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var t in eingelesen)
            {
                if (t is null)
                    continue;
                var schluessel = Zeilenschluessel(t);
                int gesehen = zaehler.TryGetValue(schluessel, out int bisher) ? bisher : 0;
                zaehler[schluessel] = gesehen + 1;
                // Per key, the first n imported rows count as known, where n is the booked count,
                // and later ones count as new. Example: booked 1, imported 3 gives 1 known and 2
                // new, in export order.
                if (gesehen < (vorhanden.TryGetValue(schluessel, out int v) ? v : 0))
                    bekannte.Add(t);
                else
                    neue.Add(t);
            }

            return new BankZeilenBefund { Neue = neue, Bekannte = bekannte };
        }

        private static string Normalisiere(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return string.Empty;
            // Leerraum zusammenfassen, Schreibweise angleichen.
            var teile = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", teile).ToUpperInvariant();
        }
    }
}
