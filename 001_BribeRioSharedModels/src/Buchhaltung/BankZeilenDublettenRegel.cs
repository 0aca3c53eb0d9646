using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Erkennt eine Bankzeile, die bereits vorliegt.
    ///
    /// Zuerst zaehlt die schreibungsgleiche Zeile. Danach gilt eine Zeile auch dann als
    /// bekannt, wenn ein noch freier Partner mit demselben Tag, Betrag, Auftraggeber und
    /// derselben IBAN vorliegt, dessen Verwendungszweck nur anders geschrieben ist:
    /// abgeschnitten, mit vorangestelltem STORNO oder mit einem Rueckgabe-Merkmal davor.
    /// </summary>
    public static class BankZeilenDublettenRegel
    {
        /// <summary>
        /// Merkmale, die einem Verwendungszweck bei einer Rueckgabe vorangestellt werden.
        /// </summary>
        private static readonly string[] RueckgabeMerkmale =
        {
            "R\u00dcCKBUCHUNG",
            "R\u00dcCKLASTSCHRIFT",
        };

        /// <summary>
        /// Ab dieser Laenge gilt ein Zweck, der der Anfang eines laengeren ist, als abgeschnitten.
        /// </summary>
        private const int GekuerztAbZeichen = 470;

        /// <summary>
        /// Keeps field borders inside the key. Without a separator, purpose "AB" with payer "C" and
        /// purpose "A" with payer "BC" would give the same key.
        /// </summary>
        private const string Trenner = "\u001F";

        /// <summary>
        /// Das, woran ein Konto erkannt wird: die IBAN ohne Leerzeichen, sonst der Kontoname.
        /// </summary>
        public static string Kontoschluessel(string iban, string kontoname)
        {
            var eigen = Normalisiere(iban);
            // The prefix keeps an IBAN and a name with the same text apart. "DE12 34" gives
            // "IBAN:DE1234".
            if (eigen.Length > 0) return "IBAN:" + eigen.Replace(" ", string.Empty);
            var name = Normalisiere(kontoname);
            // All accounts with neither an IBAN nor a name share this one key.
            return name.Length > 0 ? "NAME:" + name : "OHNE";
        }

        /// <summary>
        /// Der fachliche Schluessel einer Zeile: Tag, Betrag, Verwendungszweck, Auftraggeber und IBAN.
        /// </summary>
        public static string Zeilenschluessel(BankTransaktionModel t)
        {
            if (t == null) return string.Empty;
            return string.Join(Trenner, new[]
            {
                t.Datum.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                t.Betrag.ToString("0.############################", CultureInfo.InvariantCulture),
                Normalisiere(t.Verwendungszweck),
                Normalisiere(t.Auftraggeber),
                Normalisiere(t.Iban),
            });
        }

        /// <summary>
        /// Trennt den Lauf in Buchungen, die als vorhanden bekannt sind, und neue.
        /// </summary>
        public static BankZeilenBefund Trenne(
            IEnumerable<BankTransaktionModel> eingelesen,
            IEnumerable<BankTransaktionModel> bereitsGebucht)
        {
            if (eingelesen == null) return new BankZeilenBefund();

            // Holds one queue per key, so duplicates are counted. Two identical booked rows absorb
            // two identical imported rows, and a third identical import stays new.
            var vorhanden = new Dictionary<string, Queue<BankTransaktionModel>>(StringComparer.Ordinal);
            foreach (var t in bereitsGebucht ?? Enumerable.Empty<BankTransaktionModel>())
            {
                if (t == null) continue;
                var schluessel = Zeilenschluessel(t);
                if (!vorhanden.TryGetValue(schluessel, out var warteschlange))
                    vorhanden[schluessel] = warteschlange = new Queue<BankTransaktionModel>();
                warteschlange.Enqueue(t);
            }

            // Null rows are dropped and appear in neither result list.
            var zeilen = eingelesen.Where(t => t != null).ToList();
            var bekannt = new bool[zeilen.Count];

            // Zuerst schreibungsgleich: wo die Zeile schon genauso vorliegt, ist sie bekannt.
            // Jede vorhandene Zeile wird dabei nur einmal verbraucht.
            for (var i = 0; i < zeilen.Count; i++)
            {
                if (vorhanden.TryGetValue(Zeilenschluessel(zeilen[i]), out var warteschlange)
                    && warteschlange.Count > 0)
                {
                    warteschlange.Dequeue();
                    bekannt[i] = true;
                }
            }

            // Dann die Textregel: ein frei gebliebener Partner nach Tag, Betrag, Auftraggeber
            // und IBAN, dessen Verwendungszweck nur anders geschrieben ist.
            var frei = Enumerable.ToDictionary(
                vorhanden.Values.SelectMany(q => q).GroupBy(Buchungsschluessel, StringComparer.Ordinal),
                g => g.Key,
                g => g.ToList(),
                StringComparer.Ordinal);

            for (var i = 0; i < zeilen.Count; i++)
            {
                if (bekannt[i] || !frei.TryGetValue(Buchungsschluessel(zeilen[i]), out var kandidaten))
                    continue;

                var zweck = zeilen[i].Verwendungszweck;
                var gefunden = kandidaten.FindIndex(b => DerselbeTextAndersGeschrieben(zweck, b.Verwendungszweck));
                if (gefunden >= 0)
                {
                    // Removing the candidate lets each booked row confirm at most one imported
                    // row.
                    kandidaten.RemoveAt(gefunden);
                    bekannt[i] = true;
                }
            }

            return new BankZeilenBefund
            {
                Neue = zeilen.Where((_, i) => !bekannt[i]).ToList(),
                Bekannte = zeilen.Where((_, i) => bekannt[i]).ToList(),
            };
        }

        /// <summary>
        /// Der Schluessel der Textregel: Tag, Betrag, Auftraggeber und IBAN, ohne Verwendungszweck.
        /// </summary>
        private static string Buchungsschluessel(BankTransaktionModel t)
        {
            return string.Join(Trenner, new[]
            {
                t.Datum.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                t.Betrag.ToString("0.############################", CultureInfo.InvariantCulture),
                Normalisiere(t.Auftraggeber),
                Normalisiere(t.Iban),
            });
        }

        /// <summary>
        /// Ob zwei Zweckzeilen derselbe Vorgang in verschiedenen Schreibweisen sind.
        /// </summary>
        private static bool DerselbeTextAndersGeschrieben(string a, string b)
        {
            var textA = Normalisiere(a);
            var textB = Normalisiere(b);
            // An empty purpose never matches by the text rule. It can only match in the exact
            // pass.
            if (textA.Length == 0 || textB.Length == 0) return false;

            // Lengths are taken after whitespace is collapsed but before spaces are removed, so
            // single spaces count towards the threshold.
            var laengeA = textA.Length;
            var laengeB = textB.Length;
            var kompaktA = textA.Replace(" ", string.Empty);
            var kompaktB = textB.Replace(" ", string.Empty);

            // Each side is stripped in turn and compared with the other side as it stands.
            // "STORNOABC" matches "ABC", but the two sides are never both stripped at once.
            return Schreibformen(kompaktA).Any(f => Passt(f, laengeA, kompaktB, laengeB))
                || Schreibformen(kompaktB).Any(f => Passt(kompaktA, laengeA, f, laengeB));
        }

        private static bool Passt(string a, int laengeA, string b, int laengeB)
        {
            if (a.Length == 0 || b.Length == 0) return false;
            if (string.Equals(a, b, StringComparison.Ordinal)) return true;

            // Abgeschnitten ist der kuerzere Text; er muss bis an die Grenze reichen.
            string kuerzer, laenger;
            int laengereLaenge;
            if (a.Length >= b.Length)
            {
                kuerzer = b;
                laenger = a;
                laengereLaenge = laengeB;
            }
            else
            {
                kuerzer = a;
                laenger = b;
                laengereLaenge = laengeA;
            }

            // A prefix match only counts when the passed length reaches 470. Shorter texts must
            // match in full.
            return laengereLaenge >= GekuerztAbZeichen && laenger.StartsWith(kuerzer, StringComparison.Ordinal);
        }

        /// <summary>
        /// Die Schreibformen eines Zwecks: unveraendert, ohne fuehrendes STORNO, ohne
        /// Rueckgabe-Merkmal und ohne die vier Zeichen, die dem Merkmal folgen.
        /// </summary>
        private static IEnumerable<string> Schreibformen(string kompakt)
        {
            yield return kompakt;

            // Only one leading STORNO is removed. "STORNOSTORNOX" yields "STORNOX".
            var ohneStorno = kompakt.StartsWith("STORNO", StringComparison.Ordinal)
                ? kompakt.Substring("STORNO".Length)
                : kompakt;
            if (ohneStorno.Length != kompakt.Length) yield return ohneStorno;

            foreach (var merkmal in RueckgabeMerkmale)
            {
                // Checked on the form without STORNO, so a leading STORNO followed by a return
                // mark loses both. ToUpperInvariant turns a lowercase ü into Ü, so lowercase marks
                // match too.
                if (!ohneStorno.StartsWith(merkmal, StringComparison.Ordinal)) continue;

                var rest = ohneStorno.Substring(merkmal.Length);
                yield return rest;

                // "RÜCKLASTSCHRIFTAB12XYZ" yields "AB12XYZ" and "XYZ". The four characters are
                // only dropped when something remains after them.
                if (rest.Length > 4
                    && rest.Substring(0, 4).All(char.IsAsciiLetterOrDigit))
                {
                    yield return rest.Substring(4);
                }
            }
        }

        private static string Normalisiere(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // A null separator splits on any whitespace, so "  a\tb\n" becomes "A B".
            var teile = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", teile).ToUpperInvariant();
        }
    }
}
