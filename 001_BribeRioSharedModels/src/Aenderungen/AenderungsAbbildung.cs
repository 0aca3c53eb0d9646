/*
 * Converts rows from seven record sources into uniform Aenderung entries: the activity log,
 * operations logger, document chronicle, stock journal, storage-location history, intake book and
 * complaint history. Each public Aus method takes one row and returns null for a null row; some
 * also return null for rows they filter out, so callers must skip nulls. The private helpers shape
 * the shared fields in the same way for every source: Person and Leer decide authorship, Utc
 * normalises timestamps, Beschreibung resolves enum display texts, and the two Herkunft helpers
 * derive the origin label. Apart from the read-only constants and the regex there is no state, so
 * the methods can be called in any order.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Aenderungen
{
    /// <summary>
    /// Bildet die im Bestand vorhandenen Änderungsaufzeichnungen auf
    /// <see cref="Aenderung"/> ab — eine reine Lesesicht. Am Bestand wird nichts
    /// geändert.
    ///
    /// Jede Ausprägung trägt den Schlüssel ihrer stabilen Herkunft (siehe
    /// <see cref="Aenderung.Schluessel"/>). Dieselbe Aufzeichnung hat stets dasselbe
    /// Ergebnis.
    /// </summary>
    public static class AenderungsAbbildung
    {
        /// <summary>
        /// Anzeigenamen für Herkünfte, die kein Mensch sind: der eBay-Abgleich,
        /// der Bank-Autopilot und die KI.
        /// </summary>
        public const string EbayAbgleich = "eBay-Abgleich";
        public const string BankAutopilot = "Bank-Autopilot";
        /// <summary>
        /// Shown as Wer for MCP activity entries, while their Herkunft gets the separate label
        /// "IhreKi" from HerkunftAusClient.
        /// </summary>
        public const string IhreKi = "Ihre KI";

        /// <summary>
        /// Aktivitätsprotokoll — das allgemeine Bearbeitungsprotokoll. Reine
        /// Ansichten ("Angesehen") werden nicht abgebildet.
        /// </summary>
        public static Aenderung AusAktivitaet(ActivityLog a)
        {
            // A null row yields null rather than an exception, matching every other Aus method.
            if (a == null) return null;
            // The comparison is ordinal and case-sensitive, so only the exact action "Angesehen"
            // is dropped; "angesehen" would still be mapped.
            if (string.Equals(a.Action, "Angesehen", StringComparison.Ordinal)) return null;

            // A client type of "MCP", in any casing, marks the entry as made by the KI. Urheber
            // then becomes Ki, BenutzerId and MitarbeiterId are cleared, and Wer shows IhreKi
            // instead of the username.
            var durchKi = string.Equals(a.ClientType, "MCP", StringComparison.OrdinalIgnoreCase);
            // EntityType only matters when the module is unknown: there a type of "Dokument" still
            // yields the Belege area.
            var bereich = BereichAusModul(a.Module, a.EntityType);
            var felder = AenderungsDetails.Lies(a.Details);

            // Text is picked so that the same content is not shown twice. If field changes were
            // read from Details, the text is empty. If there is no summary and Details starts with
            // '{', the text is also empty so raw JSON is not shown. Otherwise the summary wins, or
            // else Details. Example: no fields, summary "Preis angepasst" gives "Preis angepasst".
            string text;
            if (felder.Count > 0) text = "";
            else if (string.IsNullOrWhiteSpace(a.ChangeSummary) && IstJson(a.Details)) text = "";
            else text = !string.IsNullOrWhiteSpace(a.ChangeSummary) ? a.ChangeSummary : (a.Details ?? "");

            // The key is prefixed with the source name so that keys from different sources cannot
            // collide. DatensatzArt falls back to the module when EntityType is blank, and Ziel
            // reuses the area computed above.
            return new Aenderung
            {
                Schluessel   = "Aktivitaetsprotokoll:" + a.Id.ToString("N"),
                Quelle       = AenderungsQuelle.Aktivitaetsprotokoll,
                ZeitpunktUtc = Utc(a.Timestamp),
                Bereich      = bereich,
                Art          = ArtAusAktion(a.Action),
                Aktion       = a.Action ?? "",
                Urheber      = durchKi ? AenderungsUrheber.Ki : Person(a.UserId, a.MitarbeiterId, a.Username),
                BenutzerId   = durchKi ? null : Leer(a.UserId),
                MitarbeiterId = durchKi ? null : a.MitarbeiterId,
                Wer          = durchKi ? IhreKi : (a.Username ?? ""),
                DatensatzArt = !string.IsNullOrWhiteSpace(a.EntityType) ? a.EntityType : (a.Module ?? ""),
                DatensatzName = a.EntityDisplayName ?? "",
                Felder = felder,
                Text = text.Trim(),
                Herkunft = HerkunftAusClient(a.ClientType),
                Ziel = ZielAusAktivitaet(a, bereich),
            };
        }

        /// <summary>
        /// A target needs an EntityId that parses as a positive integer under the invariant
        /// culture. For example, "42" passes, while "0", "-3", "abc" and null all give Keins. The
        /// parse accepts surrounding whitespace, which is why the id string is trimmed before it
        /// goes into the target.
        /// </summary>
        private static AenderungsZiel ZielAusAktivitaet(ActivityLog a, AenderungsBereich bereich)
        {
            if (!int.TryParse(a.EntityId, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var id) || id <= 0)
                return AenderungsZiel.Keins;

            // Later checks differ in case handling: "Kunde", "Produkt" and "Artikel" are matched
            // ordinally and case-sensitively, while "Lieferant", "Versand" and "Sendung" ignore
            // case.
            var typ = (a.EntityType ?? "").Trim();
            // A document target wins over every area rule. It applies when the type is "Dokument",
            // or when the module is a document module and the type repeats the module name. For
            // example, module "Rechnung" with type "rechnung" gives Beleg with the trimmed id.
            if (typ.Equals("Dokument", StringComparison.OrdinalIgnoreCase)
                || (IstBelegModul(a.Module) && typ.Equals(a.Module, StringComparison.OrdinalIgnoreCase)))
                return new AenderungsZiel(AenderungsZielArt.Beleg, a.EntityId.Trim());

            // Both the area and the type must fit. For example, area Kunden with type "Adresse"
            // gives Keins, and area Versand with type "Paketsendung" gives Sendung because the
            // match looks for "Sendung" anywhere in the type.
            return bereich switch
            {
                AenderungsBereich.Kunden when typ == "" || typ == "Kunde" => new AenderungsZiel(AenderungsZielArt.Kunde, a.EntityId.Trim()),
                AenderungsBereich.Artikel when typ == "" || typ == "Produkt" || typ == "Artikel" => new AenderungsZiel(AenderungsZielArt.Artikel, a.EntityId.Trim()),
                AenderungsBereich.Einkauf when typ.Equals("Lieferant", StringComparison.OrdinalIgnoreCase) => new AenderungsZiel(AenderungsZielArt.Lieferant, a.EntityId.Trim()),
                AenderungsBereich.Versand when typ.Contains("Sendung", StringComparison.OrdinalIgnoreCase) || typ.Equals("Versand", StringComparison.OrdinalIgnoreCase) => new AenderungsZiel(AenderungsZielArt.Sendung, a.EntityId.Trim()),
                _ => AenderungsZiel.Keins,
            };
        }

        /// <summary>
        /// Betriebslogbuch. Sein Inhalt ist Freitext — steckt in ihm eine
        /// Belegnummer, wird sie zum Namen des Datensatzes. Das Ziel folgt aus dem
        /// Bereich und der Objekt-ID.
        /// </summary>
        public static Aenderung AusLogger(LoggerModel l)
        {
            // A null row yields null.
            if (l == null) return null;
            // Module and action are trimmed but compared case-sensitively in the switches below.
            var modul = (l.Modul ?? "").Trim();
            var aktion = (l.Aktion ?? "").Trim();
            // Run-start markers of the bank autopilot are dropped entirely; every other entry from
            // that module is kept.
            if (modul == "BankAutopilot" && aktion == "LaufStart") return null;

            // Any remaining BankAutopilot entry counts as automatic. It then has no user id, Wer
            // is BankAutopilot and Herkunft is "BankAutopilot".
            var boteingriff = modul == "BankAutopilot";
            // Exact module names map to an area; anything unlisted, including differently cased
            // names, falls into System.
            var bereich = modul switch
            {
                "Belege" or "Dokumente" or "Dokumenten" => AenderungsBereich.Belege,
                "Kunden"                                => AenderungsBereich.Kunden,
                "Produkte"                              => AenderungsBereich.Artikel,
                "BankAutopilot" or "Bankabgleich" or "Mahnwesen" => AenderungsBereich.Geld,
                "EbayIndustrieRecherche"                => AenderungsBereich.Ebay,
                _                                       => AenderungsBereich.System,
            };
            // The logger uses both English lowercase actions ("created", "deleted", "updated") and
            // German action names. Only exact matches are mapped; everything else becomes
            // Sonstiges.
            var art = aktion switch
            {
                "created"                                        => AenderungsArt.Angelegt,
                "deleted"                                        => AenderungsArt.Geloescht,
                "MahnungVersendet"                               => AenderungsArt.Versendet,
                "Verzugsbeginn" or "MahnakteUebergeben"
                    or "OhneBelegErledigen"                      => AenderungsArt.Status,
                "Auszahlung" or "Mahnregister" or "Zuordnen"
                    or "Kundenzahlung" or "Ruecklastschrift"     => AenderungsArt.Gebucht,
                "KundenzahlungLoesen" or "Loesen"                => AenderungsArt.Storniert,
                "updated" or "Einstellungsstand"                 => AenderungsArt.Geaendert,
                _                                                => AenderungsArt.Sonstiges,
            };

            // Only a positive ObjektID in the Belege, Kunden or Artikel area gives a target. Geld,
            // Ebay and System entries never carry one.
            var ziel = l.ObjektID <= 0 ? AenderungsZiel.Keins : bereich switch
            {
                AenderungsBereich.Belege  => new AenderungsZiel(AenderungsZielArt.Beleg,  l.ObjektID.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                AenderungsBereich.Kunden  => new AenderungsZiel(AenderungsZielArt.Kunde,   l.ObjektID.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                AenderungsBereich.Artikel => new AenderungsZiel(AenderungsZielArt.Artikel, l.ObjektID.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                _ => AenderungsZiel.Keins,
            };

            // The sentence pattern is only tried for Belege entries; other areas get Match.Empty,
            // whose Success is false. The pattern allows 200 ms before Match throws a
            // RegexMatchTimeoutException. Example: "Dokument Rechnung mit der Nummer R-100 wurde
            // erstellt" gives typ "Rechnung" and nr "R-100".
            var bezug = bereich == AenderungsBereich.Belege ? BelegImText.Match(l.Beschreibung ?? "") : System.Text.RegularExpressions.Match.Empty;

            // When the pattern matched, the record is named from it (for example "Rechnung R-100")
            // and the text is emptied because the sentence only repeats that name. Without a
            // match, the module becomes DatensatzArt and the trimmed description becomes the text.
            // MitarbeiterId is never set for logger entries.
            return new Aenderung
            {
                Schluessel    = "Logger:" + l.ID.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Quelle        = AenderungsQuelle.Logger,
                ZeitpunktUtc  = Utc(l.Datum),
                Bereich       = bereich,
                Art           = art,
                Aktion        = aktion,
                Urheber       = boteingriff ? AenderungsUrheber.Automatik : Person(l.UserID, null, l.BenutzerName),
                BenutzerId    = boteingriff ? null : Leer(l.UserID),
                Wer           = boteingriff ? BankAutopilot : (l.BenutzerName ?? ""),
                DatensatzArt  = bezug.Success ? bezug.Groups["typ"].Value.Trim() : modul,
                DatensatzName = bezug.Success ? bezug.Groups["typ"].Value.Trim() + " " + bezug.Groups["nr"].Value.Trim() : "",
                Text          = bezug.Success ? "" : (l.Beschreibung ?? "").Trim(),
                Herkunft      = boteingriff ? "BankAutopilot" : "Arbeitsplatz",
                Ziel          = ziel,
            };
        }

        // Ein Beleg vermerkt seine "Beschreibung" sprachlich ("Dokument Rechnung mit der Nummer …").
        private static readonly Regex BelegImText = new Regex(@"^Dokument (?<typ>.+?) mit der Nummer (?<nr>\S+?) wurde",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

        /// <summary>
        /// Belegchronik. Sie hängt an einem Beleg und steht deshalb im Bereich der
        /// Belege. Der Grund kommt enum-typisiert (<see cref="AuftragStornoGrund"/>).
        /// </summary>
        public static Aenderung AusBelegchronik(BelegHistorie h)
        {
            // A null row yields null.
            if (h == null) return null;
            // One field is produced when any of name, old or new value is non-blank. A blank field
            // name falls back to the event name. Example: Feld null, AlterWert "Offen", NeuerWert
            // "Bezahlt" gives a field named after the event with "Offen" and "Bezahlt".
            var felder = !string.IsNullOrWhiteSpace(h.Feld) || !string.IsNullOrWhiteSpace(h.AlterWert) || !string.IsNullOrWhiteSpace(h.NeuerWert)
                ? new[] { new AenderungsFeld(string.IsNullOrWhiteSpace(h.Feld) ? h.Ereignis.ToString() : h.Feld.Trim(), h.AlterWert ?? "", h.NeuerWert ?? "") }
                : Array.Empty<AenderungsFeld>();

            // The reason shows the text of its Description attribute, or its enum name if it has
            // none.
            var grund = h.Grund.HasValue ? Beschreibung(h.Grund.Value) : "";
            // Blank parts are dropped before joining. Example: reason "Kundenwunsch" with remark
            // "" gives "Kundenwunsch"; with remark "telefonisch" it gives "Kundenwunsch ·
            // telefonisch"; with neither it gives "".
            var text = string.Join(" · ", new[] { grund, (h.Bemerkung ?? "").Trim() }.Where(t => t.Length > 0));
            // Concatenating a null BelegTyp yields an empty string, so after Trim a missing type
            // leaves just the number. Example: type null and number "R-1" give "R-1", while
            // "Rechnung" and "R-1" give "Rechnung R-1".
            return new Aenderung
            {
                Schluessel    = "Belegchronik:" + h.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Quelle        = AenderungsQuelle.Belegchronik,
                ZeitpunktUtc  = Utc(h.ErstelltAmUtc),
                Bereich       = AenderungsBereich.Belege,
                Art           = h.Ereignis switch
                {
                    BelegHistorieEreignis.Erstellt                              => AenderungsArt.Angelegt,
                    BelegHistorieEreignis.Storniert
                        or BelegHistorieEreignis.Teilstorniert                  => AenderungsArt.Storniert,
                    _                                                           => AenderungsArt.Status,
                },
                Aktion        = h.Ereignis.ToString(),
                Urheber       = Person(h.BenutzerId, null, h.BenutzerName),
                BenutzerId    = Leer(h.BenutzerId),
                Wer           = h.BenutzerName ?? "",
                DatensatzArt  = h.BelegTyp ?? "",
                DatensatzName = (h.BelegTyp + " " + h.BelegNummer).Trim(),
                Felder = felder,
                Text = text,
                Herkunft = HerkunftAusOrt(h.Quelle),
                Ziel = new AenderungsZiel(AenderungsZielArt.Beleg, ""),
            };
        }

        /// <summary>
        /// Lagerjournal. Jede Bestandsbewegung ist zugleich eine Änderung des Artikels.
        /// Ein Eintrag ohne Bestandsstand vorher und nachher trägt kein Feld.
        /// </summary>
        public static Aenderung AusLagerbewegung(Lagerbewegung b)
        {
            // A null row yields null.
            if (b == null) return null;
            var referenz = (b.Referenz ?? "").Trim();
            var notiz = (b.Notiz ?? "").Trim();
            // A movement counts as the eBay sync if the reference is exactly "eBay-Import" or the
            // note starts with the sync phrase, ignoring case in both checks. It then has no user,
            // Wer is EbayAbgleich and Herkunft is "EbayAbgleich".
            var ebay = referenz.Equals("eBay-Import", StringComparison.OrdinalIgnoreCase)
                       || notiz.StartsWith("Abgleich mit der eBay-Menge", StringComparison.OrdinalIgnoreCase);

            // The stock field needs both the before and after values; if either is missing, the
            // entry carries no field at all.
            var felder = b.BestandVorher != null && b.BestandNachher != null
                ? new[] { new AenderungsFeld("Lager.Bestand",
                    b.BestandVorher.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    b.BestandNachher.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)) }
                : Array.Empty<AenderungsFeld>();
            // A positive delta gets an explicit plus sign, a negative one keeps its minus, and
            // zero stays "0". Example: 5 gives "+5" and -3 gives "-3".
            var menge = b.MengeDelta > 0 ? "+" + b.MengeDelta.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                         : b.MengeDelta.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The stored movement number is cast to LagerbewegungTyp for Aktion; a number with no
            // enum member prints as digits. Non-eBay rows leave Wer empty because the stock
            // journal carries no name. Example text: "+5 · eBay-Import".
            return new Aenderung
            {
                Schluessel    = "Lagerjournal:" + b.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Quelle        = AenderungsQuelle.Lagerjournal,
                ZeitpunktUtc  = Utc(b.Datum),
                Bereich       = AenderungsBereich.Lager,
                Art           = AenderungsArt.Gebucht,
                Aktion        = ((LagerbewegungTyp)b.BewegungTyp).ToString(),
                Urheber       = ebay ? AenderungsUrheber.Automatik : Person(b.UserId, null, null),
                BenutzerId    = ebay ? null : Leer(b.UserId),
                Wer           = ebay ? EbayAbgleich : "",
                DatensatzArt  = "Artikel",
                DatensatzName = b.Produkt?.Bezeichnung ?? "",
                Felder = felder,
                Text = string.Join(" · ", new[] { menge, referenz, notiz }.Where(t => t.Length > 0)),
                Herkunft = ebay ? "EbayAbgleich" : "Arbeitsplatz",
                Ziel = b.ProduktId > 0
                    ? new AenderungsZiel(AenderungsZielArt.Artikel, b.ProduktId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    : AenderungsZiel.Keins,
            };
        }

        /// <summary>
        /// Lagerplatz-Historie. Ziel ist der Lagerort, den der Eintrag trägt — so
        /// steht der Vermerk im Buch des Ortes.
        /// </summary>
        public static Aenderung AusLagerplatz(LagerplatzHistorie h)
        {
            // A null row yields null.
            if (h == null) return null;
            // The listed actions return null, so they never appear as changes of the storage
            // location. Every other action falls through to the mapping below.
            switch (h.Aktion)
            {
                // QR-Spuren, Artikelbuchungen und Inventurschritte steigen nicht ins Protokoll des Lagerplatzes.
                case LagerplatzHistorieAktion.QrGeneriert:
                case LagerplatzHistorieAktion.QrGedruckt:
                case LagerplatzHistorieAktion.ArtikelEingebucht:
                case LagerplatzHistorieAktion.ArtikelAusgebucht:
                case LagerplatzHistorieAktion.ArtikelUmgebucht:
                case LagerplatzHistorieAktion.BestandKorrigiert:
                case LagerplatzHistorieAktion.SammelEinbuchung:
                case LagerplatzHistorieAktion.SammelUmbuchung:
                case LagerplatzHistorieAktion.BestandBestaetigt:
                case LagerplatzHistorieAktion.InventurPositionGezaehlt:
                case LagerplatzHistorieAktion.InventurNachzaehlungAngefordert:
                case LagerplatzHistorieAktion.InventurNachgezaehlt:
                case LagerplatzHistorieAktion.InventurDifferenzGebucht:
                case LagerplatzHistorieAktion.InventurArtikelAufgenommen:
                case LagerplatzHistorieAktion.InventurAbweichungsgrundErfasst:
                    return null;
            }
            // A quantity field is produced when at least one side is known, and the missing side
            // becomes an empty string. Example: AlteMenge null and NeueMenge 4 give "" → "4".
            var felder = h.AlteMenge != null || h.NeueMenge != null
                ? new[] { new AenderungsFeld("Lager.Menge",
                    h.AlteMenge?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    h.NeueMenge?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "") }
                : Array.Empty<AenderungsFeld>();

            // The text joins the action description, comment and extra info, dropping blanks and
            // exact duplicates. For example, a comment that repeats the description appears only
            // once. Only a positive LagerortId gives a target, and DatensatzName stays unset.
            return new Aenderung
            {
                Schluessel    = "Lagerplatz:" + h.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Quelle        = AenderungsQuelle.Lagerplatz,
                ZeitpunktUtc  = Utc(h.Zeitstempel),
                Bereich       = AenderungsBereich.Lager,
                Art           = h.Aktion switch
                {
                    LagerplatzHistorieAktion.Angelegt                                       => AenderungsArt.Angelegt,
                    LagerplatzHistorieAktion.Bearbeitet or LagerplatzHistorieAktion.Umbenannt => AenderungsArt.Geaendert,
                    LagerplatzHistorieAktion.Geloescht                                      => AenderungsArt.Geloescht,
                    LagerplatzHistorieAktion.InventurStorniert                              => AenderungsArt.Storniert,
                    _                                                                       => AenderungsArt.Status,
                },
                Aktion        = Beschreibung(h.Aktion),
                Urheber       = Person(h.BenutzerId, null, h.BenutzerName),
                BenutzerId    = Leer(h.BenutzerId),
                Wer           = h.BenutzerName ?? "",
                DatensatzArt  = "Lagerplatz",
                Felder = felder,
                Text = string.Join(" · ", new[] { Beschreibung(h.Aktion), (h.Kommentar ?? "").Trim(), (h.Zusatzinfo ?? "").Trim() }.Where(t => t.Length > 0).Distinct()),
                Herkunft = "Arbeitsplatz",
                Ziel = (h.LagerortId ?? 0) > 0
                    ? new AenderungsZiel(AenderungsZielArt.Lagerort, h.LagerortId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    : AenderungsZiel.Keins,
            };
        }

        /// <summary>
        /// Eingangsbuch. Seine Vermerke stehen im Servicebereich und tragen kein Ziel.
        /// </summary>
        public static Aenderung AusEingang(BribeRio.SharedModels.Eingang.EingangHistorie h)
        {
            // A null row yields null.
            if (h == null) return null;
            // The field is named "Eingang.Status" for status changes and "Eingang.Wert" for
            // everything else, and it is omitted when both values are blank.
            var felder = string.IsNullOrWhiteSpace(h.AlterWert) && string.IsNullOrWhiteSpace(h.NeuerWert)
                ? Array.Empty<AenderungsFeld>()
                : new[] { new AenderungsFeld(h.Ereignis == BribeRio.SharedModels.Eingang.EingangHistorieEreignis.StatusGeaendert ? "Eingang.Status" : "Eingang.Wert", h.AlterWert ?? "", h.NeuerWert ?? "") };
            // Authorship rests only on a positive employee id; no name is read, so Wer stays
            // unset. Ziel is not assigned, so the Aenderung default applies. Example: object type
            // X with id 7 gives DatensatzName "X 7".
            return new Aenderung
            {
                Schluessel    = "Eingangsbuch:" + h.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Quelle        = AenderungsQuelle.Eingangsbuch,
                ZeitpunktUtc  = Utc(h.ErstelltAmUtc),
                Bereich       = AenderungsBereich.Service,
                Art           = h.Ereignis switch
                {
                    BribeRio.SharedModels.Eingang.EingangHistorieEreignis.Erstellt        => AenderungsArt.Angelegt,
                    BribeRio.SharedModels.Eingang.EingangHistorieEreignis.Geaendert       => AenderungsArt.Geaendert,
                    BribeRio.SharedModels.Eingang.EingangHistorieEreignis.EingangErfasst  => AenderungsArt.Gebucht,
                    BribeRio.SharedModels.Eingang.EingangHistorieEreignis.Storniert       => AenderungsArt.Storniert,
                    BribeRio.SharedModels.Eingang.EingangHistorieEreignis.Geloescht       => AenderungsArt.Geloescht,
                    _                                                                       => AenderungsArt.Status,
                },
                Aktion        = h.Ereignis.ToString(),
                Urheber       = (h.ErstelltVonMitarbeiterId ?? 0) > 0 ? AenderungsUrheber.Person : AenderungsUrheber.Unbekannt,
                MitarbeiterId = (h.ErstelltVonMitarbeiterId ?? 0) > 0 ? h.ErstelltVonMitarbeiterId : null,
                DatensatzArt  = h.ObjektTyp.ToString(),
                DatensatzName = $"{h.ObjektTyp} {h.ObjektId}".Trim(),
                Felder = felder,
                Text = (h.Notiz ?? "").Trim(),
                Herkunft = HerkunftAusOrt(h.Quelle),
            };
        }

        /// <summary>
        /// Reklamationshistorie. Jedes Ereignis wird wie jedes andere abgebildet;
        /// die Begründung wird zum Text.
        /// </summary>
        public static Aenderung AusReklamation(BribeRio.SharedModels.Reklamationen.ReklamationHistorie h)
        {
            // A null row yields null.
            if (h == null) return null;
            // This builds the single field the same way as the document chronicle, including the
            // fallback to the event name when Feld is blank.
            var felder = !string.IsNullOrWhiteSpace(h.Feld) || !string.IsNullOrWhiteSpace(h.AlterWert) || !string.IsNullOrWhiteSpace(h.NeuerWert)
                ? new[] { new AenderungsFeld(string.IsNullOrWhiteSpace(h.Feld) ? h.Ereignis.ToString() : h.Feld.Trim(), h.AlterWert ?? "", h.NeuerWert ?? "") }
                : Array.Empty<AenderungsFeld>();
            // Here a non-blank creator name alone is enough for Person, unlike the intake book.
            // DatensatzName always includes the complaint id, even 0, but a target is only set for
            // a positive id.
            return new Aenderung
            {
                Schluessel    = "Reklamation:" + h.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Quelle        = AenderungsQuelle.Reklamation,
                ZeitpunktUtc  = Utc(h.ErstelltAmUtc),
                Bereich       = AenderungsBereich.Service,
                Art           = h.Ereignis switch
                {
                    BribeRio.SharedModels.Enums.ReklamationHistorieEreignis.Angelegt                                => AenderungsArt.Angelegt,
                    BribeRio.SharedModels.Enums.ReklamationHistorieEreignis.PositionGeaendert
                        or BribeRio.SharedModels.Enums.ReklamationHistorieEreignis.MengeGeaendert                   => AenderungsArt.Geaendert,
                    BribeRio.SharedModels.Enums.ReklamationHistorieEreignis.Storniert                               => AenderungsArt.Storniert,
                    _                                                                                                 => AenderungsArt.Status,
                },
                Aktion        = h.Ereignis.ToString(),
                Urheber       = (h.ErstelltVonMitarbeiterId ?? 0) > 0 || !string.IsNullOrWhiteSpace(h.ErstelltVonName)
                                ? AenderungsUrheber.Person : AenderungsUrheber.Unbekannt,
                MitarbeiterId = (h.ErstelltVonMitarbeiterId ?? 0) > 0 ? h.ErstelltVonMitarbeiterId : null,
                Wer           = h.ErstelltVonName ?? "",
                DatensatzArt  = "Reklamation",
                DatensatzName = "Reklamation " + h.ReklamationId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Felder = felder,
                Text = (h.Begruendung ?? "").Trim(),
                Herkunft = "Arbeitsplatz",
                Ziel = h.ReklamationId > 0
                    ? new AenderungsZiel(AenderungsZielArt.Reklamation, h.ReklamationId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    : AenderungsZiel.Keins,
            };
        }

        /// <summary>
        /// The trimmed module is compared ordinally and case-sensitively, and entityType is
        /// consulted only when no module matches. Examples: " Kunde " gives Kunden; "Sonstiges"
        /// with "dokument" gives Belege; "Rechnung" gives Belege whatever the type.
        /// </summary>
        public static AenderungsBereich BereichAusModul(string modul, string entityType = null) =>
            (modul ?? "").Trim() switch
            {
                "Rechnung" or "Angebot" or "Auftrag" or "Lieferschein" => AenderungsBereich.Belege,
                "Bestellung" or "Lieferant"                             => AenderungsBereich.Einkauf,
                "Kunde"                                                 => AenderungsBereich.Kunden,
                "Produkt"                                               => AenderungsBereich.Artikel,
                "Lager"                                                 => AenderungsBereich.Lager,
                "Versand"                                               => AenderungsBereich.Versand,
                "Buchhaltung"                                           => AenderungsBereich.Geld,
                "HR" or "Personalwesen"                                 => AenderungsBereich.Personal,
                "Werkstatt" or "Maschinenverwaltung" or "Dienstleistung" => AenderungsBereich.Service,
                "eBay"                                                  => AenderungsBereich.Ebay,
                _ => string.Equals(entityType, "Dokument", StringComparison.OrdinalIgnoreCase)
                    ? AenderungsBereich.Belege : AenderungsBereich.System,
            };

        /// <summary>
        /// The trimmed action is matched exactly, including the umlaut in "Gelöscht"; unknown or
        /// null actions give Sonstiges. AusAktivitaet stores the untrimmed action in Aktion but
        /// classifies the trimmed one.
        /// </summary>
        public static AenderungsArt ArtAusAktion(string aktion) =>
            (aktion ?? "").Trim() switch
            {
                "Erstellt" or "Dupliziert" or "Importiert"              => AenderungsArt.Angelegt,
                "Bearbeitet"                                             => AenderungsArt.Geaendert,
                "Gelöscht"                                               => AenderungsArt.Geloescht,
                "Storniert" or "Abgelehnt"                               => AenderungsArt.Storniert,
                "Archiviert" or "Genehmigt" or "Status geändert"
                    or "Abgeschlossen" or "Wiederhergestellt"            => AenderungsArt.Status,
                "Bezahlt"                                                => AenderungsArt.Gebucht,
                "Versendet"                                              => AenderungsArt.Versendet,
                _ => AenderungsArt.Sonstiges,
            };

        /// <summary>
        /// Unlike BereichAusModul, this set includes "Bestellung", so an order can get a Beleg
        /// target while its area is Einkauf. The match is case-sensitive.
        /// </summary>
        private static bool IstBelegModul(string modul) =>
            modul == "Rechnung" || modul == "Angebot" || modul == "Auftrag"
            || modul == "Lieferschein" || modul == "Bestellung";

        /// <summary>
        /// The checks run in order, so "Import" wins: "KI-Import" gives "Import". A null or blank
        /// place, or any unmatched place, gives "Arbeitsplatz".
        /// </summary>
        private static string HerkunftAusOrt(string ort)
        {
            var o = (ort ?? "").Trim();
            if (o.Contains("Import", StringComparison.OrdinalIgnoreCase)) return "Import";
            if (o.Equals("KI", StringComparison.OrdinalIgnoreCase) || o.Contains("Ihre KI", StringComparison.OrdinalIgnoreCase)
                || o.Contains("MCP", StringComparison.OrdinalIgnoreCase)) return "IhreKi";
            return "Arbeitsplatz";
        }

        /// <summary>
        /// The client type is lowercased with the invariant culture before matching, so "MCP" and
        /// "mcp" both give "IhreKi". Null or unknown values give "Arbeitsplatz".
        /// </summary>
        private static string HerkunftAusClient(string client) =>
            (client ?? "").Trim().ToLowerInvariant() switch
            {
                "mcp"             => "IhreKi",
                "mobile" or "handy" or "app" => "Handy",
                "web"             => "WebShop",
                "server"          => "Server",
                _                 => "Arbeitsplatz",
            };

        /// <summary>
        /// Any one sign of a human is enough: a non-empty user id, a positive employee id or a
        /// non-blank name. With none of them the author is Unbekannt.
        /// </summary>
        private static AenderungsUrheber Person(Guid? benutzer, int? mitarbeiter, string name) =>
            Leer(benutzer) != null || (mitarbeiter ?? 0) > 0 || !string.IsNullOrWhiteSpace(name)
            ? AenderungsUrheber.Person : AenderungsUrheber.Unbekannt;

        /// <summary>
        /// Guid.Empty is treated the same as a missing id, so it never reaches BenutzerId.
        /// </summary>
        private static Guid? Leer(Guid? id) => id is Guid g && g != Guid.Empty ? g : null;

        /// <summary>
        /// Only a leading '{' after whitespace counts; null gives false, and a text starting with
        /// '[' is not treated as JSON here.
        /// </summary>
        private static bool IstJson(string text) => text is { } t && t.TrimStart().StartsWith('{');

        /// <summary>
        /// An Unspecified time is taken to be UTC already and only relabelled, not shifted. A Local
        /// time is converted using the machine's time zone.
        /// </summary>
        private static DateTime Utc(DateTime zeit) => zeit.Kind switch
        {
            DateTimeKind.Utc   => zeit,
            DateTimeKind.Local => zeit.ToUniversalTime(),
            _                  => DateTime.SpecifyKind(zeit, DateTimeKind.Utc),
        };

        /// <summary>
        /// The Description attribute is looked up on the enum field with the value's name. A value
        /// without such a field, such as an undefined number, makes GetField return null, so the
        /// plain ToString text is used.
        /// </summary>
        private static string Beschreibung(System.Enum wert) =>
            wert.GetType().GetField(wert.ToString())?
                .GetCustomAttribute<DescriptionAttribute>()?.Description
            ?? wert.ToString();
    }
}
