/*
 * Builds lists of changed fields for customer, product and supplier records by comparing a
 * dictionary of old values with the live object through reflection. Schnappschuss captures the old
 * values and has to run before the object is edited, because the comparison reads the current
 * values directly from the object. AusKunde, AusProdukt and AusLieferant pass that snapshot, along
 * with a catalog of rules for each model, to Vergleiche. Vergleiche formats both sides as short
 * invariant text and drops technical properties. It reports catalogued properties in catalog order
 * and folds all other changes into one summary entry. Supplier bank accounts are compared
 * separately by Bankverbindungen, using BankStand records matched by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Aenderungen
{
    // Vergleicht Dateninhalte nach der Änderung gegen deren Ausgangszustand und benennt
    // die geänderten Felder in der [Model].[Feldname]-Schreibweise.
    public static class AenderungsFelder
    {
        // Höchstens so viele Zeichen je Seite. Eine Notiz darf lang sein; die Meldung daran wird nicht.
        public const int TextHoechstens = 160;

        /// <summary>
        /// One catalog entry. Eigenschaft is the property name looked up on the model, and
        /// Schluessel is the reported field key. Art is passed through to the result, and the value
        /// "geld" switches decimals to two fixed places. Text, when set, replaces the default
        /// formatting for both sides.
        /// </summary>
        private sealed record Regel(
            string Eigenschaft,
            string Schluessel,
            string? Art = null,
            Func<object?, string>? Text = null);

        /// <summary>
        /// Flat values of one supplier bank account, in the form Bankverbindungen compares them.
        /// </summary>
        public sealed record BankStand(
            int Id,
            string Iban,
            string Bic,
            string Bankname,
            string Kontoinhaber)
        {
            /// <summary>
            /// A null account yields Id 0 and empty strings. Bankverbindungen treats Id 0 as an
            /// account with no stored counterpart, so each of its non-empty values is reported as
            /// new.
            /// </summary>
            public static BankStand Aus(LieferantBankverbindung? b) => new(
                b?.Id ?? 0, b?.IBAN ?? "", b?.BIC ?? "", b?.Bankname ?? "", b?.Kontoinhaber ?? "");
        }

        // Technische Felder sind nur Nebenwirkung anderer Änderungen; sie zählen nicht zum Geschäftsvorfall.
        private static readonly HashSet<string> Technisch = new(StringComparer.Ordinal)
        {
            "ID", "Id", "FirmaID", "FirmaId", "User_Id",
            "RowVer", "RowVerJson",
            "Erstelldatum", "Aenderungsdatum",
            "ErstelltAm", "ErstelltVon", "GeaendertAm", "GeaendertVon",
            "ImportDate", "ImportFunction", "WebsiteStandAm",
            // Ansichtseigenschaften, die in die Datentabelle hineinspiegeln:
            "IsSelected", "IstMarkiert", "IsRecentlyAdded", "DataGridNr", "ForlaufendeNr", "IstAufgeklappt",
        };

        /// <summary>
        /// The position of a rule sets the order of the reported fields. Several property names may
        /// share one key, such as UstIdNr and UmsatzsteuerID for Kunde.UstId, so either name
        /// reports under the same field.
        /// </summary>
        private static readonly Regel[] KundeKatalog =
        {
            new("Nachname", "Kunde.Nachname"),
            new("Vorname", "Kunde.Vorname"),
            new("FirmaNameZusatz", "Kunde.Firmenzusatz"),
            new("KundenNr", "Kunde.KundenNr"),
            new("Anrede", "Kunde.Anrede"),
            new("Titel", "Kunde.Titel"),
            new("Ansprechpartner", "Kunde.Ansprechpartner"),
            new("Strasse", "Kunde.Strasse"),
            new("PLZ", "Kunde.Plz"),
            new("Ort", "Kunde.Ort"),
            new("Land", "Kunde.Land"),
            new("Bundesland", "Kunde.Bundesland"),
            new("Email", "Kunde.Email"),
            new("EmailRechnung", "Kunde.EmailRechnung"),
            new("EmailERechnung", "Kunde.EmailERechnung"),
            new("ERechnungEmail", "Kunde.EmailERechnung"),
            new("Telefonnumer1", "Kunde.Telefon"),
            new("Telefonnumer2", "Kunde.Telefon2"),
            new("Fax", "Kunde.Fax"),
            new("Internet", "Kunde.Internet"),
            new("LieferName", "Kunde.LieferName"),
            new("LieferadresseStrasse", "Kunde.LieferStrasse"),
            new("LieferadressePLZ", "Kunde.LieferPlz"),
            new("LieferadresseOrt", "Kunde.LieferOrt"),
            new("LieferadresseLand", "Kunde.LieferLand"),
            new("LieferadresseZusatz", "Kunde.LieferZusatz"),
            new("UstIdNr", "Kunde.UstId"),
            new("UmsatzsteuerID", "Kunde.UstId"),
            new("Steuernummer", "Kunde.Steuernummer"),
            new("IstUnternehmer", "Kunde.Unternehmer", "janein"),
            new("ZahlunsgszielTage", "Kunde.Zahlungsziel", "zahl"),
            new("Zahlungsbedingung", "Kunde.Zahlungsbedingung"),
            new("Zahlungsart", "Kunde.Zahlungsart"),
            new("Skonto", "Kunde.Skonto"),
            new("Rabatt", "Kunde.Rabatt", "prozent"),
            new("Lieferbedingung", "Kunde.Lieferbedingung"),
            new("Kundengruppe", "Kunde.Kundengruppe"),
            new("KundenTyp", "Kunde.Kundentyp"),
            new("Tags", "Kunde.Tags"),
            new("Gesperrt", "Kunde.Gesperrt", "janein"),
            new("Mahnstopp", "Kunde.Mahnstopp", "janein"),
            new("MahnstoppBemerkung", "Kunde.MahnstoppBemerkung"),
            new("StatusHinweis", "Kunde.StatusHinweis"),
            new("Kontoinhaber", "Kunde.Kontoinhaber"),
            new("IBAN", "Kunde.Iban", Text: Konto),
            new("Kontonummer", "Kunde.Kontonummer", Text: Konto),
            new("BIC", "Kunde.Bic"),
            new("Bank", "Kunde.Bank"),
            new("Mandatsreferenz", "Kunde.Mandatsreferenz"),
            new("ERechnungLeitwegID", "Kunde.LeitwegId"),
            new("Sprache", "Kunde.Sprache"),
            new("Waehrung", "Kunde.Waehrung"),
            new("Notiz", "Kunde.Notiz"),
        };

        /// <summary>
        /// KategorieId is first formatted as a plain number, and AusProdukt later replaces that
        /// number with the category path. Beschreibung goes through OhneHtml, so only its visible
        /// text is compared.
        /// </summary>
        private static readonly Regel[] ProduktKatalog =
        {
            new("Bezeichnung", "Produkt.Bezeichnung"),
            new("ArtikelNr", "Produkt.ArtikelNr"),
            new("VerkaufspreisNetto", "Produkt.VkPreis", "geld"),
            new("VerkaufspreisBrutto", "Produkt.VkPreisBrutto", "geld"),
            new("EinkaufspreisNetto", "Produkt.EkPreis", "geld"),
            new("UmsatzsteuerProzent", "Produkt.MwSt", "prozent"),
            new("Rabatt", "Produkt.Rabatt", "prozent"),
            new("Stundenpreis", "Produkt.Stundenpreis", "geld"),
            new("ShippingCosts", "Produkt.Versandkosten", "geld"),
            new("Einheit", "Produkt.Einheit"),
            new("KategorieId", "Produkt.Kategorie"),
            new("Hersteller", "Produkt.Hersteller"),
            new("HerstellerNummer", "Produkt.Herstellernummer"),
            new("EAN", "Produkt.Ean"),
            new("Barcode", "Produkt.Barcode"),
            new("Zustand", "Produkt.Zustand"),
            new("Material", "Produkt.Material"),
            new("Zolltarifnummer", "Produkt.Zolltarifnummer"),
            new("GewichtKg", "Produkt.Gewicht", "zahl"),
            new("LaengeCm", "Produkt.Laenge", "zahl"),
            new("BreiteCm", "Produkt.Breite", "zahl"),
            new("HoeheCm", "Produkt.Hoehe", "zahl"),
            new("IstAktiv", "Produkt.Aktiv", "janein"),
            new("FuerWebsite", "Produkt.Website", "janein"),
            new("ArtikelTypString", "Produkt.Artikeltyp"),
            new("SteuerKategorieString", "Produkt.Steuerkategorie"),
            new("CustomLabel", "Produkt.CustomLabel"),
            new("Beschreibung", "Produkt.Beschreibung", Text: OhneHtml),
            new("InterneBemerkung", "Produkt.InterneBemerkung"),
            new("SeoTitle", "Produkt.SeoTitel"),
            new("SeoDescription", "Produkt.SeoBeschreibung"),
        };

        /// <summary>
        /// Supplier bank data is not listed here; it comes from separate records and is compared in
        /// Bankverbindungen.
        /// </summary>
        private static readonly Regel[] LieferantKatalog =
        {
            new("Firmaname", "Lieferant.Firma"),
            new("Name", "Lieferant.Name"),
            new("FirmanameZusatz", "Lieferant.Firmenzusatz"),
            new("LieferantenNr", "Lieferant.LieferantenNr"),
            new("KreditorNr", "Lieferant.KreditorNr"),
            new("Ansprechpartner", "Lieferant.Ansprechpartner"),
            new("Strasse", "Lieferant.Strasse"),
            new("Hausnummer", "Lieferant.Hausnummer"),
            new("Plz", "Lieferant.Plz"),
            new("Ort", "Lieferant.Ort"),
            new("Land", "Lieferant.Land"),
            new("Email", "Lieferant.Email"),
            new("Telefon", "Lieferant.Telefon"),
            new("Mobil", "Lieferant.Mobil"),
            new("Webseite", "Lieferant.Webseite"),
            new("UStId", "Lieferant.UstId"),
            new("SteuerNr", "Lieferant.Steuernummer"),
            new("ZahlungszielTage", "Lieferant.Zahlungsziel", "zahl"),
            new("SkontoProzent", "Lieferant.Skonto", "prozent"),
            new("SkontoTage", "Lieferant.SkontoTage", "zahl"),
            new("RabattProzent", "Lieferant.Rabatt", "prozent"),
            new("Mindestbestellwert", "Lieferant.Mindestbestellwert", "geld"),
            new("VersandkostenfreiAb", "Lieferant.VersandkostenfreiAb", "geld"),
            new("LieferzeitTage", "Lieferant.Lieferzeit", "zahl"),
            new("IsAktiv", "Lieferant.Aktiv", "janein"),
            new("IsBevorzugt", "Lieferant.Bevorzugt", "janein"),
            new("Notiz", "Lieferant.Notiz"),
        };

        // Alle Eigenschaften der Ansicht, die sich als Wert vergleichen lassen, je Name nur einmal.
        public static IReadOnlyDictionary<string, object?> Schnappschuss(object? zeile)
        {
            // Keys are ordinal, so names that differ only in case stay separate entries. A null
            // row yields an empty snapshot, which Vergleiche then treats as if every before value
            // were null.
            var werte = new Dictionary<string, object?>(StringComparer.Ordinal);
            if (zeile == null) return werte;
            foreach (var p in zeile.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Keeps the same set of properties that Vergleiche can compare by value, so
                // collections and nested objects are skipped.
                if (!p.CanRead || p.GetIndexParameters().Length > 0 || !IstEinfach(p.PropertyType)) continue;
                // A getter that throws leaves its name out of the snapshot, so its before value
                // later reads as null, which formats as empty text.
                try { werte[p.Name] = p.GetValue(zeile); }
                catch (TargetInvocationException) { }
            }
            return werte;
        }

        /// <summary>
        /// The caller's property list is passed through unchanged; with null, every public settable
        /// property of the customer object is checked.
        /// </summary>
        public static IReadOnlyList<AenderungsFeld> AusKunde(
            IReadOnlyDictionary<string, object?>? vorher, Kunde nachher,
            IEnumerable<string>? eigenschaften)
            => Vergleiche(vorher, nachher, eigenschaften, KundeKatalog, "Kunde.Weitere");

        public static IReadOnlyList<AenderungsFeld> AusProdukt(
            IReadOnlyDictionary<string, object?>? vorher, Produkt nachher,
            IEnumerable<string>? eigenschaften, string? kategorieVorher = null, string? kategorieNachher = null)
        {
            // The comparison runs on the numeric id first, and only an already reported Kategorie
            // entry gets its values replaced, so different paths with an unchanged id report
            // nothing. If the id changes from 3 to 7 and only the new path is given, the entry
            // reads "#3" before and the shortened path after.
            var felder = Vergleiche(vorher, nachher, eigenschaften, ProduktKatalog, "Produkt.Weitere");

            // Als Nummer ist eine Kategorie unlesbar; stattdessen wird ihr Pfad gezeigt.
            return felder
                .Select(f => f.Feld != "Produkt.Kategorie" ? f : f with
                {
                    Vorher = Pfad(kategorieVorher, f.Vorher),
                    Nachher = Pfad(kategorieNachher, f.Nachher),
                })
                .ToList();
        }

        /// <summary>
        /// No property list can be passed, so all public settable properties are checked, and
        /// non-simple ones never appear in the summary entry.
        /// </summary>
        public static IReadOnlyList<AenderungsFeld> AusLieferant(
            IReadOnlyDictionary<string, object?>? vorher, Lieferant nachher)
            => Vergleiche(vorher, nachher, null, LieferantKatalog, "Lieferant.Weitere");

        // Die Bankdaten liegen beim Lieferanten in einem eigenen Datensatz je Konto.
        public static IReadOnlyList<AenderungsFeld> Bankverbindungen(
            IEnumerable<BankStand> vorher, IEnumerable<BankStand> nachher)
        {
            // Null sequences and null entries are dropped, so the matching below only sees actual
            // records.
            var alt = (vorher ?? Array.Empty<BankStand>()).Where(b => b != null).ToList();
            var neu = (nachher ?? Array.Empty<BankStand>()).Where(b => b != null).ToList();
            var felder = new List<AenderungsFeld>();
            foreach (var n in neu)
            {
                // Accounts with Id 0, or whose Id is missing from the old list, are compared
                // against empty values, so each of their non-empty fields is reported. Both IBANs
                // are masked before the comparison.
                var a = n.Id > 0 ? alt.FirstOrDefault(b => b.Id == n.Id) : null;
                Bank(felder, "Lieferant.Iban", Konto(a?.Iban ?? ""), Konto(n.Iban));
                Bank(felder, "Lieferant.Bic", a?.Bic ?? "", n.Bic);
                Bank(felder, "Lieferant.Bankname", a?.Bankname ?? "", n.Bankname);
                Bank(felder, "Lieferant.Kontoinhaber", a?.Kontoinhaber ?? "", n.Kontoinhaber);
            }
            // An account that had an Id and no longer appears is reported once, as its masked IBAN
            // turning empty; its other fields are not listed.
            foreach (var a in alt.Where(a => a.Id > 0 && neu.All(n => n.Id != a.Id)))
                Bank(felder, "Lieferant.Iban", Konto(a.Iban), "");
            return felder;
        }

        /// <summary>
        /// Core comparison shared by all three models. With eigenschaften given, only those names
        /// are checked, each once. Otherwise the check covers all public readable properties that
        /// have a public setter and no index parameters.
        /// </summary>
        private static IReadOnlyList<AenderungsFeld> Vergleiche(
            IReadOnlyDictionary<string, object?>? vorher, object nachher,
            IEnumerable<string>? eigenschaften, IReadOnlyList<Regel> katalog, string weitereSchluessel)
        {
            // A null before dictionary counts as every value missing, which formats as empty text;
            // the after object is required.
            ArgumentNullException.ThrowIfNull(nachher);
            vorher ??= new Dictionary<string, object?>();
            var typ = nachher.GetType();
            // null: alle beschreibbaren Eigenschaften der Ansicht.
            var namen = eigenschaften?.Distinct(StringComparer.Ordinal).ToList()
                        ?? typ.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                              .Where(p => p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0)
                              .Select(p => p.Name).ToList();
            // benannt collects catalogued fields together with their rank, and abseits collects
            // the names of changed properties outside the catalog.
            var benannt = new List<(int Rang, AenderungsFeld Feld)>();
            var abseits = new List<string>();
            foreach (var name in namen)
            {
                // Technical names are dropped before any lookup, so they appear neither as named
                // fields nor in the summary.
                if (Technisch.Contains(name)) continue;
                var p = Eigenschaft(typ, name);
                // Names without a readable, non-indexed public property are skipped without any
                // entry.
                if (p == null || !p.CanRead || p.GetIndexParameters().Length > 0) continue;
                // Finds the first rule for this property name, and its index doubles as the sort
                // rank. The catalogs used here are arrays, so the cast avoids a copy.
                var rang = Array.FindIndex(katalog as Regel[] ?? katalog.ToArray(), r => r.Eigenschaft == name);
                var einfach = IstEinfach(p.PropertyType);
                // A complex property outside the catalog cannot be compared by value, so it is
                // listed only when the caller named it explicitly. A simple one is listed only if
                // its formatted value changed.
                if (rang < 0)
                {
                    // Nicht im Katalog genannt: nur der Name geht in die „Weitere …"-Zusammenfassung.
                    if (!einfach)
                    { if (eigenschaften != null) abseits.Add(name); }
                    else
                    {
                        // A missing before value reads as null, which formats as empty text.
                        vorher.TryGetValue(name, out var altWert);
                        // The comparison uses default formatting with no rule, so whitespace
                        // collapsing also applies here.
                        var t = Text(altWert, null);
                        // Two shortened texts ending in the ellipsis can match even when the full
                        // texts differ, so those cases are compared again without truncation.
                        if (t != Text(p.GetValue(nachher), null) || (t.EndsWith('…') && !Gleich(altWert, p.GetValue(nachher)))) abseits.Add(name);
                    }
                    continue;
                }
                var regel = katalog[rang];
                vorher.TryGetValue(name, out var vorherWert);
                // Both sides go through the same rule, so a masked or stripped value is compared
                // in the same form in which it is reported.
                var a = Text(vorherWert, regel); var n = Text(p.GetValue(nachher), regel);
                // Masked account numbers can look alike, so they count as unchanged only when the
                // numbers themselves match.
                if (string.Equals(a, n, StringComparison.Ordinal)
                    && (!a.EndsWith('…') || Gleich(vorherWert, p.GetValue(nachher)))
                    && (regel.Text?.Method.Name != nameof(Konto) || string.Equals(Regex.Replace(vorherWert?.ToString() ?? "", @"\s+", ""),
                        Regex.Replace(p.GetValue(nachher)?.ToString() ?? "", @"\s+", ""), StringComparison.OrdinalIgnoreCase))) continue;
                // Mehrere Eigenschaften können denselben Schlüssel führen; dieselbe Änderung zählt nur einmal.
                if (benannt.Any(f => f.Feld.Feld == regel.Schluessel && f.Feld.Vorher == a && f.Feld.Nachher == n)) continue;
                // Each entry carries its catalog rank, so the final list follows catalog order and
                // not the order in which the names were checked.
                benannt.Add((rang, new AenderungsFeld(regel.Schluessel, a, n, regel.Art)));
            }
            // OrderBy is stable, so entries sharing a rank keep their insertion order.
            var ergebnis = benannt.OrderBy(f => f.Rang).Select(f => f.Feld).ToList();
            // All unnamed changes become a single entry tagged "namen". Its before value is empty,
            // and its after value is the sorted names joined by commas, for example "Farbe,
            // Groesse".
            if (abseits.Count > 0)
                ergebnis.Add(new AenderungsFeld(weitereSchluessel, "", string.Join(", ",
                    abseits.OrderBy(w => w, StringComparer.Ordinal)), "namen"));
            return ergebnis;
        }

        /// <summary>
        /// Both sides are trimmed and compared ordinally, and equal values add nothing. Unlike in
        /// the catalog comparison, whitespace inside a value is not collapsed.
        /// </summary>
        private static void Bank(List<AenderungsFeld> felder, string schluessel, string vorher, string nachher)
        {
            var a = vorher?.Trim() ?? ""; var b = nachher?.Trim() ?? "";
            if (!string.Equals(a, b, StringComparison.Ordinal))
                felder.Add(new AenderungsFeld(schluessel, a, b));
        }

        /// <summary>
        /// Null always becomes empty text, so null and an empty string compare as equal. A rule's
        /// formatter takes precedence over the type-based cases. Decimals use "0.00##" for money
        /// and "0.####" otherwise, so 12.5 reads "12.50" or "12.5", and floating values are rounded
        /// to four decimals. Dates at midnight drop the time, and other times keep only hours and
        /// minutes, so changes in seconds are not seen.
        /// </summary>
        private static string Text(object? wert, Regel? regel)
        {
            if (wert == null) return "";
            if (regel?.Text != null) return regel.Text(wert) ?? "";
            return wert switch
            {
                string s => Kurz(s),
                bool b => b ? "true" : "false",
                decimal d => d.ToString(regel?.Art == "geld" ? "0.00##" : "0.####", System.Globalization.CultureInfo.InvariantCulture),
                double d => d.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                float f => f.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => Kurz(wert.ToString() ?? ""),
            };
        }

        /// <summary>
        /// Used for strings in the default formatting and by OhneHtml and Pfad, so all of them
        /// share the same length limit.
        /// </summary>
        private static string Kurz(string text)
        {
            var ws = Regex.Replace(text ?? "", @"\s+", " ").Trim();
            // Keeps 159 characters plus the ellipsis, so the result is at most 160 characters. A
            // 200-character note becomes its first 159 characters, trimmed at the end, followed by
            // "…". Two texts that differ only in whitespace compare as equal.
            return ws.Length <= TextHoechstens ? ws : ws[..(TextHoechstens - 1)].TrimEnd() + "…";
        }

        // Vergleicht den ungekürzten Text beider Seiten, mit zusammengefasstem Leerraum.
        private static bool Gleich(object? vorher, object? nachher) =>
            string.Equals(Regex.Replace(vorher?.ToString() ?? "", @"\s+", " ").Trim(),
                Regex.Replace(nachher?.ToString() ?? "", @"\s+", " ").Trim(), StringComparison.Ordinal);
        // Die Beschreibung ist aufbereitetes HTML; ihr Unterschied wäre sonst die rohe Auszeichnung.
        private static string OhneHtml(object? wert) =>
            Kurz(WebUtility.HtmlDecode(Regex.Replace(wert?.ToString() ?? "", @"<[^>]*>", " ")));

        // Personenbezogene Kennung ohne auswertbaren Wert; geführt wird nur, dass sie geändert wurde.
        private static string Konto(object? wert)
        {
            // Whitespace is removed and letters are uppercased first, so "ab12 3456" and
            // "AB123456" give the same masked text.
            var bereinigt = Regex.Replace(wert?.ToString() ?? "", @"\s+", "").ToUpperInvariant();
            if (bereinigt.Length == 0) return "";
            // Values longer than eight characters keep their first and last four; for example,
            // "AB12 3456 7890 1234" becomes "AB12 … 1234". Shorter values become four bullets, so
            // none of their characters are shown.
            return bereinigt.Length > 8
                ? bereinigt[..4] + " … " + bereinigt[^4..]
                : new string('•', 4);
        }

        // Ohne Pfad wird die Nummer mit vorangestelltem „#" gezeigt.
        private static string Pfad(string? pfad, string? id)
        {
            // A blank path with id "17" gives "#17", and a blank path with a blank id gives empty
            // text. A given path is whitespace-collapsed and shortened.
            if (string.IsNullOrWhiteSpace(pfad))
                return string.IsNullOrWhiteSpace(id) ? "" : "#" + id;
            return Kurz(pfad);
        }

        // Eine erweiternde Ansicht kann eine Eigenschaft gleichen Namens überdecken;
        // bevorzugt wird die im Typ selbst deklarierte.
        private static PropertyInfo? Eigenschaft(Type typ, string name) =>
            typ.GetProperties(BindingFlags.Public | BindingFlags.Instance)
               .Where(p => p.Name == name).OrderByDescending(p => p.DeclaringType == typ).FirstOrDefault();

        private static bool IstEinfach(Type typ)
        {
            // Nullable types are unwrapped first, so int? and DateTime? count as simple. Only the
            // types listed here are captured in snapshots and compared by value.
            var t = Nullable.GetUnderlyingType(typ) ?? typ;
            return t.IsPrimitive || t.IsEnum
                || t == typeof(string) || t == typeof(decimal)
                || t == typeof(DateTime) || t == typeof(DateTimeOffset) || t == typeof(Guid);
        }
    }
}
