/*
 * Picks the dunning e-mail recipient of a customer: the first customer contact field that holds
 * any address wins, otherwise valid addresses of accounting contacts, otherwise those of standard
 * contacts. Each field is split, "Name <addr>" is cut to addr, and case-insensitive duplicates are
 * dropped. The result carries a status, the source, the chosen address and a candidate list headed
 * by that address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Forderungsanalyse
{
    /// <summary>
    /// Ergebnis der Mailempfänger-Ableitung; <see cref="Status"/> ist einer von
    /// eindeutig, mehrdeutig, ungueltig, fehlt.
    /// </summary>
    public sealed record MahnEmpfaengerErgebnis(
        string Status,
        string? Quelle,
        string? Adresse,
        IReadOnlyList<string> Kandidaten);

    /// <summary>
    /// Leitet die Empfängeradresse einer Forderung ab: zuerst die Kontaktfelder des Kunden,
    /// dann eine Buchhaltungsrolle, dann die Standardperson. Jedes Feld additiv
    /// nach Semikolon und Komma zerlegen, <c>Name &lt;adresse&gt;</c> auf <c>adresse</c>
    /// reduzieren, auf Groß-/Kleinschreibung eindeutig zusammenfassen; syntaktisch ungültige
    /// Adressen werden nicht belastbar verwendet. Über RFC 5322/IDN wird nicht validiert.
    /// Reine, zustandslose Funktion.
    /// </summary>
    public static class MahnEmpfaenger
    {
        /// <summary>
        /// Local part of dot-separated atoms, domain labels with no hyphen at either end, and a
        /// letter-only top level of at least two characters; the range from À upward admits
        /// non-ASCII letters. The 100 ms timeout ends a slow match with an exception that
        /// IstGueltig turns into false.
        /// </summary>
        private static readonly Regex Form = new(
            @"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~\-À-￿]+(?:\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~\-À-￿]+)*" +
            @"@(?:[A-Za-z0-9À-￿](?:[A-Za-z0-9\-À-￿]*[A-Za-z0-9À-￿])?\.)+" +
            @"[A-Za-zÀ-￿]{2,}$",
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));

        /// <summary>
        /// Matched as substrings of the lowercased Zustaendigkeit, so "Finanzbuchhaltung" counts.
        /// </summary>
        private static readonly string[] BuchhaltungsWoerter =
        {
            "buchhaltung", "rechnung", "finanz", "kreditor",
            "accounting", "accounts payable", "billing", "invoice", "finance",
        };

        /// <summary>Priorität: Kontaktfelder des Kunden → Buchhaltungsrolle → Standardperson.</summary>
        public static MahnEmpfaengerErgebnis Ermittle(
            Kunde? kunde,
            IEnumerable<KundenAnsprechpartner> ansprechpartner)
        {
            var kontakte = (ansprechpartner ?? Enumerable.Empty<KundenAnsprechpartner>())
                .Where(a => a is not null).ToList();

            // Contact groups keep only syntactically valid addresses, and one contact may appear
            // in both groups.
            var buchhaltung = Gueltige(kontakte
                .Where(IstBuchhaltung).SelectMany(a => Adressen(a.Email)));
            var standard = Gueltige(kontakte.Where(a => a.IstStandard)
                .SelectMany(a => Adressen(a.Email)));

            // The array order sets the priority of the customer fields.
            var felder = kunde is null
                ? Array.Empty<(string, string)>()
                : new[]
                {
                    ("email_rechnung", kunde.EmailRechnung), ("email", kunde.Email),
                    ("email_erechnung", kunde.EmailERechnung), ("email_zusatz", kunde.EmailZusatz),
                };
            // Customer fields are not checked for validity here, so a malformed first address
            // still wins; with no addresses erst is the default tuple.
            var erst = felder.Select(f => (Quelle: f.Item1, Kandidaten: Verschieden(Adressen(f.Item2))))
                .FirstOrDefault(f => f.Kandidaten.Count > 0);

            var alleKandidaten = felder.SelectMany(f => Adressen(f.Item2)).ToList();

            if (erst.Kandidaten is { Count: > 0 } erste)
            {
                var adresse = erste[0];
                var kandidaten = Verschieden(
                    [.. alleKandidaten, .. buchhaltung, .. standard], adresse);
                // An invalid chosen address ends the search, so contacts are not tried as a
                // fallback.
                if (!IstGueltig(adresse))
                    return new MahnEmpfaengerErgebnis("ungueltig", erst.Quelle, adresse, kandidaten);
                // An accounting address that differs makes the result ambiguous; standard contacts
                // never do.
                var mehrdeutig = erste.Count > 1 || buchhaltung.Any(b => !Gleich(b, adresse));
                return new MahnEmpfaengerErgebnis(
                    mehrdeutig ? "mehrdeutig" : "eindeutig", erst.Quelle, adresse, kandidaten);
            }

            // Accounting comes before standard, and the first non-empty group decides.
            foreach (var gruppe in new[] { buchhaltung, standard })
            {
                if (gruppe.Count == 0) continue;
                var kandidaten = Verschieden([.. buchhaltung, .. standard], gruppe[0]);
                return new MahnEmpfaengerErgebnis(
                    gruppe.Count > 1 ? "mehrdeutig" : "eindeutig",
                    "ansprechpartner", gruppe[0], kandidaten);
            }

            // Reached only when no field and no contact gives an address.
            return new MahnEmpfaengerErgebnis(
                "fehlt", null, null, Array.Empty<string>());
        }

        /// <summary>Syntaktische Gültigkeit einer Einzeladresse.</summary>
        public static bool IstGueltig(string? adresse)
        {
            var a = Rein(adresse);
            if (a.Length == 0 || a.Length > 254) return false;
            try { return Form.IsMatch(a); }
            catch (RegexMatchTimeoutException) { return false; }
        }

        private static bool IstBuchhaltung(KundenAnsprechpartner a)
        {
            var z = (a.Zustaendigkeit ?? "").ToLowerInvariant();
            return z.Length > 0 && BuchhaltungsWoerter.Any(w => z.Contains(w, StringComparison.Ordinal));
        }

        private static IEnumerable<string> Adressen(string? feld)
        {
            if (string.IsNullOrWhiteSpace(feld)) return Array.Empty<string>();
            return feld.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(Rein).Where(a => a.Length > 0);
        }

        private static string Rein(string? adresse)
        {
            var a = (adresse ?? "").Trim();
            // Uses the last bracket pair; without one, the trimmed input is returned.
            var spitze = a.LastIndexOf('<');
            var schluss = a.LastIndexOf('>');
            if (spitze >= 0 && schluss > spitze)
                return a[(spitze + 1)..schluss].Trim();
            return a;
        }

        private static List<string> Gueltige(IEnumerable<string> adressen) =>
            Verschieden(adressen.Where(IstGueltig));

        /// <summary>
        /// Keeps the first of each case-insensitive duplicate in order, with zuerst placed at the
        /// head.
        /// </summary>
        private static List<string> Verschieden(IEnumerable<string> adressen, string? zuerst = null)
        {
            var liste = new List<string>();
            foreach (var a in (zuerst is null ? Array.Empty<string>().ToList() : [zuerst])
                         .Concat(adressen))
            {
                if (liste.Any(x => Gleich(x, a))) continue;
                liste.Add(a);
            }
            return liste;
        }

        private static bool Gleich(string a, string b) =>
            string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
