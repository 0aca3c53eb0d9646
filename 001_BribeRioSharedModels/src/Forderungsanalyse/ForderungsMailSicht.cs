using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Forderungsanalyse
{
    /// <summary>
    /// Die Mail-Sicht der Forderungsanalyse: ohne Recht "E-Mails prüfen" kommt kein
    /// Inhalt der Korrespondenz beim Anrufer an - nicht Betreff, nicht Auszug, nicht
    /// die Id einer Eingangsmail. Eingangsmails, die der Nutzer trotz Recht nicht
    /// sehen darf, verlieren Betreff und Auszug.
    /// </summary>
    public static class ForderungsMailSicht
    {
        /// <summary>Hinweis an einer Eingangsmail, die für den Nutzer nicht sichtbar ist.</summary>
        public const string HinweisPostfachNichtSichtbar = "postfach_nicht_sichtbar";

        /// <summary>
        /// Exact, case-sensitive match on the two mail kinds; null or any other kind gives false.
        /// </summary>
        public static bool IstMailquelle(string art)
        {
            return art == "mail_eingang" || art == "mail_ausgang";
        }

        /// <summary>
        /// Die Eingangsmail-Ids, aus denen die Sicht hervorgeht: die der
        /// Kommunikationszusammenfassung, die der Quellennachweise, die einer
        /// Befundreferenz - und, übergeben, die eines Vermerks.
        /// </summary>
        public static IReadOnlyCollection<int> EingangsIds(ForderungsFallDaten daten)
        {
            // A set, so an inbound mail named in the summary, a source and a finding counts once.
            var ids = new HashSet<int>();
            if (daten is null) return ids;
            // A missing communication part or a missing inbound list counts as no mails. Quellen
            // and Befunde, by contrast, must not be null.
            foreach (var m in daten.Kommunikation?.Eingang ?? Array.Empty<ForderungsMail>())
            {
                if (Zahl(m.Id) is { } id) ids.Add(id);
            }
            foreach (var q in daten.Quellen)
            {
                if (q.Art == "mail_eingang" && Zahl(q.Id) is { } id) ids.Add(id);
            }
            foreach (var b in daten.Befunde)
            {
                if (b.Quelle?.Art == "mail_eingang" && Zahl(b.Quelle.Id) is { } id) ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// A null list and null entries are skipped. Ids that are not positive integers are
        /// dropped.
        /// </summary>
        public static IReadOnlyCollection<int> EingangsIds(IEnumerable<ForderungVermerk> vermerke)
        {
            return (vermerke ?? Array.Empty<ForderungVermerk>())
                .Where(v => v?.QuelleArt == "mail_eingang")
                .Select(v => Zahl(v.QuelleId))
                .OfType<int>()
                .ToHashSet();
        }

        /// <summary>
        /// Die Sitzungsergebnisse in der Sicht des Nutzers; ohne E-Mail-Recht fallen
        /// Mailinhalte und Mailbefunde weg.
        /// </summary>
        public static ForderungsFallDaten Fuer(ForderungsFallDaten daten,
            bool mailRecht, Func<int, bool> eingangSichtbar)
        {
            if (daten is null) throw new ArgumentNullException(nameof(daten));
            // eingangSichtbar is only called when mailRecht is true. Without the right it is never
            // used.
            if (!mailRecht)
            {
                // Ohne E-Mail-Recht bleibt von der Korrespondenz nur, dass es sie
                // gibt: keine Id, kein Datum, kein Befund aus einer Mail. Die
                // übergebenen Daten bleiben unberührt.
                return daten with
                {
                    Kommunikation = daten.Kommunikation is null ? null : new ForderungsKommunikationsteil
                    {
                        Stand = "kein_recht",
                    },
                    Quellen = daten.Quellen
                        .Select(q => IstMailquelle(q.Art)
                            ? q with
                            {
                                Id = null,
                                Datum = null,
                                Status = "kein_recht",
                                Hinweis = "kein_recht",
                                Bezeichnung = q.Art == "mail_eingang"
                                    ? "E-Mails zur Rechnung" : "Versand der Rechnung",
                            }
                            : q)
                        .GroupBy(q => (q.Art, q.Id))
                        .Select(g => g.First())
                        .ToList(),
                    Befunde = daten.Befunde
                        .Where(b => !IstMailquelle(b.Quelle?.Art))
                        .ToList(),
                };
            }
            return daten with
            {
                Kommunikation = daten.Kommunikation is null ? null : daten.Kommunikation with
                {
                    Eingang = daten.Kommunikation.Eingang
                        .Select(m => Verdeckt("mail_eingang", m.Id)
                            ? m with { Betreff = null, Auszug = null }
                            : m)
                        .ToList(),
                },
                Quellen = daten.Quellen
                    .Select(q => Verdeckt(q.Art, q.Id)
                        ? q with { Hinweis = HinweisPostfachNichtSichtbar }
                        : q)
                    .ToList(),
                Befunde = daten.Befunde
                    .Select(b => Verdeckt(b.Quelle?.Art, b.Quelle?.Id)
                        ? b with { Auszug = null }
                        : b)
                    .ToList(),
            };

            // Only inbound mails are ever checked. Outbound mails stay unchanged under the mail
            // right.
            bool Verdeckt(string art, string id)
            {
                return art == "mail_eingang"
                    && Zahl(id) is { } n && !eingangSichtbar(n);
            }
        }

        /// <summary>
        /// Ein Schritt im Ablauf: bezieht er sich auf eine Mail, die für den Nutzer
        /// nicht sichtbar ist, verliert er ihren Auszug. Es bleiben Art und Zeitpunkt
        /// des Schritts.
        /// </summary>
        public static ForderungVermerk Fuer(ForderungVermerk vermerk,
            bool mailRecht, Func<int, bool> eingangSichtbar)
        {
            if (vermerk is null) throw new ArgumentNullException(nameof(vermerk));
            // Steps without a mail source come back as the same instance.
            if (!IstMailquelle(vermerk.QuelleArt)) return vermerk;
            // && binds tighter than ||. Without the right every mail step is hidden; with it, only
            // inbound steps the user may not see.
            bool verdeckt = !mailRecht || vermerk.QuelleArt == "mail_eingang"
                && Zahl(vermerk.QuelleId) is { } id && !eingangSichtbar(id);
            if (!verdeckt) return vermerk;
            // The passed step is left as it is; only the copy loses its excerpt and, without the
            // right, the id of an inbound mail.
            var kopie = vermerk.Kopie();
            kopie.QuelleAuszug = null;
            if (!mailRecht && vermerk.QuelleArt == "mail_eingang") kopie.QuelleId = null;
            return kopie;
        }

        /// <summary>
        /// Invariant culture with surrounding whitespace and a sign allowed. "42" and " 42 " give
        /// 42. Null, "0", "-3", text and values beyond int give null.
        /// </summary>
        private static int? Zahl(string id)
        {
            return int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
                && n > 0 ? n : (int?)null;
        }
    }
}
