/*
 * Offers the assistant a set of named tools over customers, documents, stock, shipping,
 * purchasing, calendar, mail, data views and drafts, and runs the call the model picks. The string
 * constants carry each tool name, Definitionen builds the offer from the current Rechte flags and
 * feature switches, and AusfuehrenAsync turns the raw call into parsed JSON arguments and routes
 * it by name to a handler that returns a JSON string or a Fehler text. The customer search widens
 * a term by umlaut spellings and falls back to similar names, then stores its outcome through
 * SetzeKundensuche before serialising LetzteKundensuche. Product search and the document-editor
 * opener fit together through the produktId values one returns and the other expects. The editor
 * opener only pre-fills the editor through the action sink and never saves anything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.Database.Analyse.Ki.Import;

namespace BribeRio.Database.Analyse.Ki
{
    public sealed partial class AnalyseKiTools
    {
        /// <summary>
        /// Get-only with an initializer, so the store is created with the instance and its
        /// reference never changes; the same holds for Darstellungen on the next line.
        /// </summary>
        public AnalyseKiErgebnisSpeicher Ergebnisse { get; } = new AnalyseKiErgebnisSpeicher();
        public List<AnalyseKiDarstellung> Darstellungen { get; } = new();
        private readonly Dictionary<string, string> _ergebnisDefinitionen = new();

        // ---- Fachliche Lesewerkzeuge -----------------------------------------
        public const string KundenSuchen = "kunden_suchen";
        /// <summary>
        /// The constant's value, not its C# name, is the tool name the model sends back in
        /// AnalyseKiToolAufruf.Name. AusfuehrenAsync, StatusMeldung and FreundlichesLabel all match
        /// on these values, so changing a value renames the tool everywhere at once.
        /// </summary>
        public const string Kunde360 = "kunde_360";
        public const string BelegeSuchen = "belege_suchen";
        public const string OffenePosten = "offene_posten";
        public const string UmsatzAnalyse = "umsatz_analyse";
        public const string LagerBestand = "lagerbestand";
        public const string VersandStatus = "versand_status";
        public const string LieferantenBestellungen = "lieferanten_bestellungen";
        public const string EmailKommunikation = "email_kommunikation";
        public const string ProduktSuchen = "produkt_suchen";
        public const string BelegEntwurfOeffnen = "beleg_entwurf_oeffnen";

        public const string DateiUebersicht = "datei_uebersicht";
        public const string DateiBlattWaehlen = "datei_blatt_waehlen";
        public const string DateiSpalteFestlegen = "datei_spalte_festlegen";
        public const string DateiPositionenZuordnen = "datei_positionen_zuordnen";
        public const string DateiZuordnungFestlegen = "datei_zuordnung_festlegen";
        /// <summary>
        /// The value says rechnungsentwurf although the constant is called DateiBelegEntwurf; only
        /// the value counts for the model and for the switches.
        /// </summary>
        public const string DateiBelegEntwurf = "datei_rechnungsentwurf_erstellen";

        private AiDateiImportSitzungen _importSitzungen;

        /// <summary>
        /// Required; its Rechte flags drive both the offer in Definitionen and the permission
        /// checks repeated inside the handlers.
        /// </summary>
        private readonly IAnalyseKiDaten _daten;
        /// <summary>
        /// May be null; then beleg_entwurf_oeffnen is neither offered nor executable.
        /// </summary>
        private readonly IAnalyseKiAktionen _aktionen;
        private readonly AnalyseKiDatenKatalog _katalog = AnalyseKiDatenKatalog.Standard;

        // ---- Generische Datenwerkzeuge --------------------------------------
        public const string SchemaKatalog = "schema_katalog";
        public const string DatenAbfrage = "daten_abfrage";
        private const int InlineMaxZeilen = 50;
        private const int VorschauZeilen = 20;

        // ---- Lese-Audit -------------------------------------------------------
        private AnalyseKiAbfrageAudit _abfrageAudit;

        // ---- Anzeige-Werkzeuge ------------------------------------------------
        public const string TabelleAnzeigen = "tabelle_anzeigen";
        public const string ExportErstellen = "export_erstellen";

        // ---- Entwurf-Werkzeuge: legen Aktionen als Entwurf an, fuehren NIE aus.
        public const string EmailEntwurf = "email_entwurf_erstellen";
        public const string TerminEntwurf = "termin_entwurf_erstellen";
        public const string AufgabeEntwurf = "aufgabe_entwurf_erstellen";
        public const string BestellungEntwurf = "bestellung_entwurf_erstellen";
        public const string UmbuchungEntwurf = "umbuchung_entwurf_erstellen";

        internal const string AktionZustellprognose = "ZUSTELLPROGNOSE";

        private AnalyseKiEntwurfVerwaltung _entwuerfe;
        private Func<AnalyseKiEntwurf, CancellationToken, Task<AnalyseKiEntwurf>> _entwurfVorbereiten;

        // ---- Neue, fachliche Datenwerkzeuge ----------------------------------
        public const string KalenderTermine = "kalender_termine";
        public const string KennzahlenKatalog = "kennzahlen_katalog";
        public const string KundenKennzahlAbfrage = "kunden_kennzahl_abfrage";
        public const string AnsichtVorschlagen = "ansicht_vorschlagen";

        private const int KennzahlLimitStandard = 100;
        private const int KennzahlLimitHart = 5000;

        // ---- Hoehere Auswertungen --------------------
        public const string KundeEntwicklung = "kunde_entwicklung";
        public const string RechnungPruefen = "rechnung_pruefen";
        public const string RechnungenAuffaellig = "rechnungen_auffaellig";
        public const string ProduktLagerAnalyse = "produkt_lager_analyse";
        public const string EmailUeberblick = "email_ueberblick";
        public const string DashboardUeberblick = "dashboard_ueberblick";

        // ---- Freie SQL-Abfragen ------------------------------------------------
        public const string SqlAbfrage = "sql_abfrage";
        public const string SqlSchemaDetail = "sql_schema_detail";
        private const int MaxSqlKorrekturen = 2;
        private int _sqlFehlerFolge;
        private IReadOnlyList<BribeRio.Database.SqlRepository.AnalyseKiSqlViewSchema> _sqlSchemaCache;

        /// <summary>
        /// Only the data source is mandatory and a null one throws at once. Omitting the action
        /// sink just removes the editor tool from the offer and makes its handler return an error.
        /// </summary>
        public AnalyseKiTools(IAnalyseKiDaten daten, IAnalyseKiAktionen aktionen = null)
        {
            _daten = daten ?? throw new ArgumentNullException(nameof(daten));
            _aktionen = aktionen;
        }

        /// <summary>
        /// Werkzeug-Deklarationen. Jedes Werkzeug wird genau dann
        /// angeboten, wenn seine Daten-Vorbedingung erfuellt ist
        /// ("Werkzeuge erscheinen und verschwinden").
        /// </summary>
        public IReadOnlyList<AnalyseKiToolDefinition> Definitionen
        {
            get
            {
                // Built afresh on every read with no cache, so a change to Rechte or to a feature
                // switch shows up at the next read; insertion order is the order in which tools
                // are offered.
                List<AnalyseKiToolDefinition> definitionen = new();

                // Kunden-Werkzeuge erscheinen mit Kundendaten-
                // Freigabe ("Werkzeuge erscheinen und verschwinden")
                if (_daten.Rechte.Kunden)
                {
                    definitionen.Add(DefKundenSuchen);
                    definitionen.Add(DefKunde360);
                }
                if (_daten.Rechte.Dokumente)
                {
                    definitionen.Add(DefBelegeSuchen);
                }
                // A second Dokumente check, separate from the one for belege_suchen, although both
                // are gated by the same right.
                if (_daten.Rechte.Dokumente)
                {
                    // ProduktSuchen erscheint mit Beleg/Artikel-
                    // Freigabe.
                    definitionen.Add(DefProduktSuchen);
                }
                if (_daten.Rechte.Dokumente && _aktionen != null)
                {
                    // BelegEntwurfOeffnen erscheint mit Beleg-Freigabe UND
                    // einer angeschlossenen Aktionsstelle — ohne Aktionsstelle gibt
                    // es den Editor-Aufruf nicht, also auch kein Werkzeug.
                    definitionen.Add(DefBelegEntwurfOeffnen);
                }
                // Open items and revenue analysis are both tied to the accounting right alone.
                if (_daten.Rechte.Buchhaltung)
                {
                    definitionen.Add(DefOffenePosten);
                    definitionen.Add(DefUmsatzAnalyse);
                }
                if (_daten.Rechte.Lager)
                {
                    definitionen.Add(DefLagerBestand);
                }
                if (_daten.Rechte.Versand)
                {
                    definitionen.Add(DefVersandStatus);
                }
                if (_daten.Rechte.Einkauf)
                {
                    definitionen.Add(DefLieferantenBestellungen);
                }
                // Termine, allein an der Kalender-Teilfreigabe.
                if (_daten.Rechte.Kalender)
                {
                    definitionen.Add(DefKalenderTermine);
                }
                // E-Mail-Kommunikation erscheint mit der
                // Kundendaten-Freigabe.
                if (_daten.Rechte.Kunden)
                {
                    definitionen.Add(DefEmailKommunikation);
                }

                // Daten- und Kennzahlen-Werkzeuge erscheinen nur, wenn
                // mindestens eine Ansicht einsehbar ist.
                if (HatIrgendeineAnsicht)
                {
                    definitionen.Add(DefSchemaKatalog);
                    definitionen.Add(DefDatenAbfrage);
                }
                // Unlike the other groups, the SQL pair depends only on SqlToolVerfuegbar; no
                // Rechte flag is checked here.
                if (SqlToolVerfuegbar)
                {
                    // Freie Queries erscheinen nur mit verfuegbarem SQL-Werkzeug.
                    definitionen.Add(DefSqlAbfrage);
                    definitionen.Add(DefSqlSchemaDetail);
                }
                if (HatIrgendeineAnsicht)
                {
                    definitionen.Add(DefTabelleAnzeigen);
                    definitionen.Add(DefExportErstellen);
                }
                if (_daten.Rechte.Kunden)
                {
                    definitionen.Add(DefKennzahlenKatalog);
                    definitionen.Add(DefKundenKennzahlAbfrage);
                    definitionen.Add(DefAnsichtVorschlagen);
                }
                // Customer development needs the customer and the document right together, since
                // it spans both areas.
                if (_daten.Rechte.Kunden && _daten.Rechte.Dokumente)
                {
                    definitionen.Add(DefKundeEntwicklung);
                }
                if (_daten.Rechte.Dokumente)
                {
                    definitionen.Add(DefRechnungPruefen);
                    definitionen.Add(DefRechnungenAuffaellig);
                }
                if (_daten.Rechte.Lager)
                {
                    definitionen.Add(DefProduktLagerAnalyse);
                }
                if (_daten.Rechte.Kunden)
                {
                    definitionen.Add(DefEmailUeberblick);
                }
                // The count is taken before the draft and file tools are added, so those never
                // bring in the dashboard on their own; if nothing above was added, active drafts
                // still yield the termin and aufgabe drafts but no dashboard.
                if (definitionen.Count > 0)
                {
                    // Dashboard-Ueberblick erscheint, sobald irgendein anderes
                    // Werkzeug angeboten wird.
                    definitionen.Add(DefDashboardUeberblick);
                }

                // Entwurf-Werkzeuge erscheinen nur bei aktiver
                // Entwurfsverwaltung ("Werkzeuge erscheinen und verschwinden").
                if (EntwuerfeAktiv)
                {
                    // The mail draft also needs the customer right, because it addresses customer
                    // data.
                    if (_daten.Rechte.Kunden)
                    {
                        definitionen.Add(DefEmailEntwurf);
                    }
                    // Termin and Aufgabe drafts need no Rechte flag, only active draft management.
                    definitionen.Add(DefTerminEntwurf);
                    definitionen.Add(DefAufgabeEntwurf);
                    // The order draft needs purchasing and stock rights at the same time.
                    if (_daten.Rechte.Einkauf && _daten.Rechte.Lager)
                    {
                        definitionen.Add(DefBestellungEntwurf);
                    }
                    if (_daten.Rechte.Lager)
                    {
                        definitionen.Add(DefUmbuchungEntwurf);
                    }
                }

                // Datei-Werkzeuge erscheinen mit aktivem Datei-Import
                // und Beleg-Freigabe ("Werkzeuge erscheinen und verschwinden").
                // Der Rechnungsentwurf zusätzlich nur, wenn Entwürfe aktiv sind.
                if (DateiImportAktiv && _daten.Rechte.Dokumente)
                {
                    definitionen.Add(DefDateiUebersicht);
                    definitionen.Add(DefDateiBlattWaehlen);
                    definitionen.Add(DefDateiSpalteFestlegen);
                    definitionen.Add(DefDateiPositionenZuordnen);
                    definitionen.Add(DefDateiZuordnungFestlegen);
                    // Nested in the file block, so the invoice draft needs file import, the
                    // document right and draft management together.
                    if (EntwuerfeAktiv)
                    {
                        definitionen.Add(DefDateiBelegEntwurf);
                    }
                }

                return definitionen;
            }
        }

        /// <summary>Statusmeldung pro Werkzeugaufruf (keine
        /// Phantasiebehauptungen: das UI zeigt nur, was wirklich aufgerufen wird).</summary>
        public static string StatusMeldung(string toolName) => toolName switch
        {
            KundenSuchen => "🔎 Suche Kunden …",
            Kunde360 => "👤 Lade Kundenprofil …",
            BelegeSuchen => "📄 Durchsuche Belege …",
            OffenePosten => "💰 Prüfe offene Posten …",
            UmsatzAnalyse => "📊 Lade Umsatzanalyse …",
            LagerBestand => "📦 Prüfe Lagerbestände …",
            VersandStatus => "🚚 Prüfe Sendungen …",
            LieferantenBestellungen => "🏭 Prüfe Lieferanten-Bestellungen …",
            KalenderTermine => "📅 Lese Kalendertermine …",
            EmailKommunikation => "✉️ Lese E-Mail-Verlauf …",
            ProduktSuchen => "🔎 Suche Artikel …",
            BelegEntwurfOeffnen => "📝 Öffne Beleg-Editor …",
            KundeEntwicklung => "📈 Analysiere Kundenentwicklung …",
            RechnungPruefen => "🧾 Prüfe Rechnung …",
            RechnungenAuffaellig => "🚨 Suche auffällige Rechnungen …",
            ProduktLagerAnalyse => "📦 Analysiere Produkte & Lager …",
            EmailUeberblick => "✉️ Sichte E-Mail-Eingang …",
            DashboardUeberblick => "🧭 Stelle Tagesüberblick zusammen …",
            EmailEntwurf => "✍️ Formuliere E-Mail-Entwurf …",
            TerminEntwurf => "📅 Bereite Termin-Entwurf vor …",
            AufgabeEntwurf => "☑️ Bereite Aufgaben-Entwurf vor …",
            BestellungEntwurf => "🛒 Bereite Bestell-Entwurf vor …",
            UmbuchungEntwurf => "🔀 Bereite Umbuchung vor …",
            DateiUebersicht => "📄 Analysiere Datei …",
            DateiBlattWaehlen => "📑 Wähle Tabellenblatt …",
            DateiSpalteFestlegen => "🧭 Ordne Spalte zu …",
            DateiPositionenZuordnen => "🔗 Ordne Positionen den Produkten zu …",
            DateiZuordnungFestlegen => "✔️ Übernehme Zuordnung …",
            DateiBelegEntwurf => "🧾 Bereite Rechnungsentwurf vor …",
            SchemaKatalog => "🗂️ Lese Datenkatalog …",
            DatenAbfrage => "🧮 Frage Daten ab …",
            TabelleAnzeigen => "📋 Baue Tabelle …",
            ExportErstellen => "📁 Bereite Export vor …",
            KennzahlenKatalog => "📚 Lade Kennzahlen-Katalog …",
            KundenKennzahlAbfrage => "🧮 Berechne Kunden-Kennzahlen …",
            AnsichtVorschlagen => "🗂️ Baue Ansicht-Vorschau …",
            _ => "analysiert …",
        };

        /// <summary>Freundliche Kurzform fuer die Fortschritts-
        /// rueckmeldung — keine Toolnamen in der Bedienoberflaeche.</summary>
        public static string FreundlichesLabel(string toolName) => toolName switch
        {
            KundenSuchen => "Kundensuche",
            Kunde360 => "Kunde 360°",
            BelegeSuchen => "Belege",
            OffenePosten => "Offene Posten",
            UmsatzAnalyse => "Umsatz",
            LagerBestand => "Lager",
            VersandStatus => "Versand",
            LieferantenBestellungen => "Einkauf",
            KalenderTermine => "Kalender",
            EmailKommunikation => "E-Mail",
            ProduktSuchen => "Artikelsuche",
            BelegEntwurfOeffnen => "Beleg-Editor",
            KundeEntwicklung => "Kundenentwicklung",
            RechnungPruefen => "Rechnungsprüfung",
            RechnungenAuffaellig => "Auffällige Rechnungen",
            ProduktLagerAnalyse => "Produkt & Lager",
            EmailUeberblick => "E-Mail-Eingang",
            DashboardUeberblick => "Tagesüberblick",
            EmailEntwurf => "E-Mail-Entwurf",
            TerminEntwurf => "Termin-Entwurf",
            AufgabeEntwurf => "Aufgaben-Entwurf",
            BestellungEntwurf => "Bestell-Entwurf",
            UmbuchungEntwurf => "Umbuchungs-Entwurf",
            DateiUebersicht => "Datei-Analyse",
            DateiBlattWaehlen => "Blattauswahl",
            DateiSpalteFestlegen => "Spaltenzuordnung",
            DateiPositionenZuordnen => "Produktzuordnung",
            DateiZuordnungFestlegen => "Zuordnung",
            DateiBelegEntwurf => "Rechnungsentwurf",
            SchemaKatalog => "Datenkatalog",
            DatenAbfrage => "Datenabfrage",
            TabelleAnzeigen => "Tabelle",
            ExportErstellen => "Export",
            KennzahlenKatalog => "Kennzahlen-Katalog",
            KundenKennzahlAbfrage => "Kunden-Kennzahlen",
            AnsichtVorschlagen => "Ansicht-Vorschau",
            _ => toolName,
        };

        /// <summary>Fuehrt einen Tool-Aufruf aus. Alle Privatsphaere-Schranken
        /// (Berechtigung, Fenster-Clamp, Anzahl-Deckel) gelten hier hart —
        /// unabhaengig von dem, was das Modell behauptet.</summary>
        public async Task<string> AusfuehrenAsync(AnalyseKiToolAufruf call, CancellationToken ct)
        {
            // Parsing sits inside the try, so malformed argument JSON comes back as a Fehler
            // string with the parser's message instead of an exception; blank or whitespace-only
            // arguments are treated as an empty object, so tools without parameters still parse.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(
                    string.IsNullOrWhiteSpace(call.ArgumenteJson) ? "{}" : call.ArgumenteJson);
                // args is only valid while doc lives, and doc is disposed when the using scope
                // ends; every handler is awaited inside that scope, so none may hold on to args
                // after it returns.
                JsonElement args = doc.RootElement;
                // Dispatch is by exact, case-sensitive match of call.Name and does not consult
                // Definitionen, which is why the handlers check rights themselves. The six file
                // tools share DateiToolAsync, which gets the name to tell them apart, and four
                // tools run synchronously. An unknown name yields an error reply, not an
                // exception.
                return call.Name switch
                {
                    KundenSuchen => await KundenSuchenAsync(args, ct),
                    Kunde360 => await Kunde360Async(args, ct),
                    BelegeSuchen => await BelegeSuchenAsync(args, ct),
                    OffenePosten => await OffenePostenAsync(args, ct),
                    UmsatzAnalyse => await UmsatzAnalyseAsync(args, ct),
                    LagerBestand => await LagerBestandAsync(args, ct),
                    VersandStatus => await VersandStatusAsync(args, ct),
                    LieferantenBestellungen => await LieferantenBestellungenAsync(args, ct),
                    KalenderTermine => await KalenderTermineAsync(args, ct),
                    EmailKommunikation => await EmailKommunikationAsync(args, ct),
                    ProduktSuchen => await ProduktSuchenAsync(args, ct),
                    BelegEntwurfOeffnen => await BelegEntwurfOeffnenAsync(args, ct),
                    KundeEntwicklung => await KundeEntwicklungAsync(args, ct),
                    RechnungPruefen => await RechnungPruefenAsync(args, ct),
                    RechnungenAuffaellig => await RechnungenAuffaelligAsync(args, ct),
                    ProduktLagerAnalyse => await ProduktLagerAnalyseAsync(args, ct),
                    EmailUeberblick => await EmailUeberblickAsync(args, ct),
                    DashboardUeberblick => await DashboardUeberblickAsync(args, ct),
                    EmailEntwurf => await EmailEntwurfAsync(args, ct),
                    TerminEntwurf => await TerminEntwurfAsync(args, ct),
                    AufgabeEntwurf => await AufgabeEntwurfAsync(args, ct),
                    BestellungEntwurf => await BestellungEntwerfenAsync(args, ct),
                    UmbuchungEntwurf => await UmbuchungAsync(args, ct),
                    DateiUebersicht or DateiBlattWaehlen or DateiPositionenZuordnen
                        or DateiZuordnungFestlegen or DateiSpalteFestlegen or DateiBelegEntwurf
                        => await DateiToolAsync(call.Name, args, ct),
                    SchemaKatalog => await SchemaKatalogAsync(ct),
                    DatenAbfrage => await DatenAbfrageAsync(args, ct),
                    SqlAbfrage => await SqlAbfrageAsync(args, ct),
                    SqlSchemaDetail => await SqlSchemaDetailAsync(args, ct),
                    KennzahlenKatalog => KennzahlenKatalogTool(),
                    KundenKennzahlAbfrage => await KundenKennzahlAbfrageAsync(args, ct),
                    AnsichtVorschlagen => AnsichtVorschlagenTool(args),
                    TabelleAnzeigen => TabelleAnzeigenTool(args),
                    ExportErstellen => ExportErstellenTool(args),
                    _ => Fehler($"Unbekanntes Tool '{call.Name}'."),
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller's token really stops the turn; the
                // general catch below would otherwise turn it into an ordinary error reply.
                throw;
            }
            catch (Exception ex)
            {
                // Bewusst KEIN Stack-Trace ins Modell.
                return Fehler(ex.Message);
            }
        }

        /// <summary>
        /// Answers a named or newest-first customer search with at most max candidates and a match
        /// kind. The result is stored through SetzeKundensuche and then serialised from
        /// LetzteKundensuche, so the JSON shows whatever that store kept, not the raw rows.
        /// </summary>
        private async Task<string> KundenSuchenAsync(JsonElement args, CancellationToken ct)
        {
            if (!_daten.Rechte.Kunden) return Fehler("Keine Berechtigung fuer Kundendaten.");
            string begriff = TryString(args, "suchbegriff");
            // Only the value neueste, in any case, switches to newest order; any other value
            // leaves a plain named search.
            bool neueste = string.Equals(TryString(args, "sortierung"), "neueste", StringComparison.OrdinalIgnoreCase);
            // Either a term or the newest order is required; with neither there is nothing to look
            // up.
            if (string.IsNullOrWhiteSpace(begriff) && !neueste) return Fehler("Parameter 'suchbegriff' fehlt.");
            // Defaults to 10 and is clamped into 1..10; e.g. 0 becomes 1 and 50 becomes 10.
            int max = Math.Clamp(TryIntOpt(args, "max") ?? 10, 1, 10);
            bool benannteSuche = !string.IsNullOrWhiteSpace(begriff);
            // A named search fetches at least six rows even when fewer are asked, e.g. max 3
            // fetches 6, while the newest list fetches exactly max; SetzeKundensuche still
            // receives max to size the answer.
            int abrufLimit = benannteSuche ? Math.Max(6, max) : max;

            IReadOnlyList<BribeRio.SharedModels.Kunde> gefundene = benannteSuche
                ? await KundenMitVariantenSuchenAsync(begriff, abrufLimit, ct)
                : await _daten.NeuesteKundenAsync(abrufLimit, ct);

            // Newest order is applied after fetching, by descending ID, and also to a named search
            // when both a term and neueste were given.
            if (neueste)
            {
                gefundene = gefundene.OrderByDescending(k => k.ID).ToList();
            }

            // Any hit from the direct search counts as Exact, including hits found only through an
            // umlaut variant.
            AnalyseKiKundenMatchArt matchArt = gefundene.Count > 0
                ? AnalyseKiKundenMatchArt.Exact
                : AnalyseKiKundenMatchArt.None;

            // Only an empty named search falls back to similar names; the newest list never does,
            // and an empty fallback leaves the kind at None.
            if (benannteSuche && gefundene.Count == 0)
            {
                gefundene = await AehnlicheKundenSuchenAsync(begriff, ct);
                matchArt = gefundene.Count > 0
                    ? AnalyseKiKundenMatchArt.Similar
                    : AnalyseKiKundenMatchArt.None;
            }
            // Exact named hits are sorted by display name ignoring case, with ID as tie-break so
            // equal names keep a stable order. Newest order takes precedence, and similar hits
            // keep the order AehnlicheKundenSuchenAsync returned.
            if (benannteSuche && !neueste && matchArt == AnalyseKiKundenMatchArt.Exact)
            {
                gefundene = gefundene
                    .OrderBy(KundenAnzeigename, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(k => k.ID)
                    .ToArray();
            }

            // Must run before LetzteKundensuche is read on the next line; swapping the two would
            // serialise the previous search.
            SetzeKundensuche(matchArt, gefundene, benannteSuche, max);
            AnalyseKiKundenSuchErgebnis suchErgebnis = LetzteKundensuche;
            // Each candidate field comes from the stored search result, so anything
            // SetzeKundensuche trims or reformats is what the model sees.
            return JsonSerializer.Serialize(new
            {
                anzahl = suchErgebnis.Kandidaten.Count,
                matchArt = matchArt.ToString().ToLowerInvariant(),
                auswahlErforderlich = suchErgebnis.AuswahlErforderlich,
                weitereTrefferGefunden = suchErgebnis.HatWeitereTreffer,
                ergebnisse = suchErgebnis.Kandidaten.Select(k => new
                {
                    kundeId = k.KundeId,
                    kundenNr = k.KundenNr,
                    name = k.Anzeigename,
                    ort = k.Ort,
                    erstellt = k.Erstellt,
                }),
            }, Json);
        }

        /// <summary>Erstelldatum als yyyy-MM-dd, sofern es deutsch oder
        /// invariant parsebar ist; sonst unveraendert.</summary>
        private static string ErstelltText(string erstelldatum)
        {
            // Blank input gives null rather than an empty string.
            if (string.IsNullOrWhiteSpace(erstelldatum)) return null;
            // German format is tried first, so a day-first date such as 03.04.2021 is read as 3
            // April and returned as 2021-04-03; the invariant culture only handles what de-DE
            // rejects.
            if (DateTime.TryParse(
                    erstelldatum,
                    CultureInfo.GetCultureInfo("de-DE"),
                    DateTimeStyles.None,
                    out DateTime zahl)
                || DateTime.TryParse(
                    erstelldatum,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out zahl))
            {
                // The format drops any time part, so two stamps on the same day give the same
                // text.
                return zahl.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            return erstelldatum;
        }

        /// <summary>
        /// Umlaut-tolerante Begriffssuche; das Ergebnis wird auf hoechstens
        /// <paramref name="max"/> Kunden begrenzt.
        /// </summary>
        private async Task<IReadOnlyList<BribeRio.SharedModels.Kunde>> KundenMitVariantenSuchenAsync(
            string begriff,
            int max,
            CancellationToken ct)
        {
            // The term as given is searched first, so its hits keep their place ahead of hits from
            // variants.
            IReadOnlyList<BribeRio.SharedModels.Kunde> urspruenglich =
                await _daten.KundenSuchenAsync(begriff, max, ct);
            var ergebnis = new List<BribeRio.SharedModels.Kunde>(urspruenglich);

            // Each variant is searched only while room is left; e.g. with max 6 and four direct
            // hits, at most two variant hits are added.
            foreach (string variante in UmlautVarianten(begriff))
            {
                if (ergebnis.Count >= max) break;
                foreach (BribeRio.SharedModels.Kunde treffer in
                         await _daten.KundenSuchenAsync(variante, max, ct))
                {
                    if (ergebnis.Count >= max) break;
                    // Duplicates are recognised by ID, so a customer found under both spellings
                    // appears once; the linear All check stays cheap because the list never
                    // exceeds max.
                    if (ergebnis.All(e => e.ID != treffer.ID)) ergebnis.Add(treffer);
                }
            }
            return ergebnis;
        }

        /// <summary>
        /// Yields zero, one or two spellings that differ from the input: umlauts and ß written out
        /// (Müller to Mueller), and written-out pairs folded back (Mueller to Müller); a result
        /// equal to the input is not yielded, so no search repeats the same term.
        /// </summary>
        private static IEnumerable<string> UmlautVarianten(string begriff)
        {
            string ersetzt = begriff
                .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
                .Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue");
            if (!string.Equals(ersetzt, begriff, StringComparison.Ordinal)) yield return ersetzt;

            // Works on the original term, not on the first variant, and has no rule turning ss
            // back into ß.
            string aufgeloest = begriff
                .Replace("ae", "ä").Replace("oe", "ö").Replace("ue", "ü")
                .Replace("Ae", "Ä").Replace("Oe", "Ö").Replace("Ue", "Ü");
            if (!string.Equals(aufgeloest, begriff, StringComparison.Ordinal)) yield return aufgeloest;
        }

        /// <summary>
        /// Returns the produktId values that beleg_entwurf_oeffnen expects in its positionen; a
        /// blank term is rejected and max uses the same 1..10 clamp as the customer search.
        /// </summary>
        private async Task<string> ProduktSuchenAsync(JsonElement args, CancellationToken ct)
        {
            if (!_daten.Rechte.Dokumente) return Fehler("Keine Berechtigung fuer Belege/Artikel.");
            string begriff = TryString(args, "suchbegriff");
            if (string.IsNullOrWhiteSpace(begriff)) return Fehler("Parameter 'suchbegriff' fehlt.");
            int max = Math.Clamp(TryIntOpt(args, "max") ?? 10, 1, 10);
            IReadOnlyList<BribeRio.SharedModels.Produkt> produkte =
                await _daten.ProdukteSuchenAsync(begriff, max, ct);
            return JsonSerializer.Serialize(new
            {
                anzahl = produkte.Count,
                ergebnisse = produkte.Select(p => new
                {
                    produktId = p.ProduktID,
                    artikelNr = p.ArtikelNr,
                    bezeichnung = p.Bezeichnung,
                    einheit = p.Einheit,
                    nettoPreis = p.VerkaufspreisNetto,
                    bruttoPreis = p.VerkaufspreisBrutto,
                    mwstSatz = p.UmsatzsteuerProzent,
                }),
            }, Json);
        }

        /// <summary>Vier Stufen hintereinander: Beleg-Berechtigung,
        /// Aktionsstelle, Argument-Parse (typ/kundeId/positionen muessen sauber
        /// formuliert sein), Kundendaten (eine unbekannte kundeId scheitert
        /// hier). Kein Speichern: der Editor wird nur vorbefuellt geoeffnet,
        /// gespeichert wird nur auf ausdrueckliche eigene Nutzeraktion.</summary>
        private async Task<string> BelegEntwurfOeffnenAsync(JsonElement args, CancellationToken ct)
        {
            // Right and action sink are checked before any argument is read, so a missing sink
            // fails the same way regardless of what the model sent.
            if (!_daten.Rechte.Dokumente) return Fehler("Keine Berechtigung fuer Belege.");
            if (_aktionen == null) return Fehler("Beleg-Aktionen sind in dieser Umgebung nicht verfuegbar.");

            // The given typ is matched against BelegTypen ignoring case, and the list's own
            // spelling is kept, so the draft carries that spelling rather than the caller's.
            string typ = BelegTypen.FirstOrDefault(t =>
                string.Equals(t, TryString(args, "typ"), StringComparison.OrdinalIgnoreCase));
            if (typ == null) return Fehler("Parameter 'typ' muss Angebot|Rechnung|Auftrag sein.");

            if (!TryInt(args, "kundeId", out int kundeId))
                return Fehler("Parameter 'kundeId' fehlt (id aus kunden_suchen).");
            // Loading the customer both rejects an unknown id and supplies the name used in the
            // reply.
            BribeRio.SharedModels.Kunde kunde = await _daten.KundeLadenAsync(kundeId, ct);
            if (kunde == null) return Fehler($"Kunde {kundeId} nicht gefunden.");

            var positionen = new List<AnalyseKiBelegPosition>();
            if (args.TryGetProperty("positionen", out JsonElement posEl) && posEl.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement p in posEl.EnumerateArray())
                {
                    // Entries without a positive produktId are skipped rather than failing the
                    // whole call.
                    if (TryInt(p, "produktId", out int produktId) && produktId > 0)
                    {
                        // A missing menge defaults to 1 and zero or negative amounts are raised to
                        // 1; e.g. -2 becomes 1 while 2.5 stays 2.5.
                        decimal menge = TryDecimalOpt(p, "menge") ?? 1;
                        if (menge <= 0) menge = 1;
                        positionen.Add(new AnalyseKiBelegPosition { ProduktId = produktId, Menge = menge });
                    }
                }
            }
            // Checked after filtering, so an array whose entries all lack a valid produktId fails
            // just like a missing array.
            if (positionen.Count == 0)
            {
                return Fehler("Parameter 'positionen' fehlt oder ist leer (produktId aus produkt_suchen).");
            }

            var entwurf = new AnalyseKiBelegEntwurf { Typ = typ, KundeId = kundeId, Positionen = positionen };
            // The action sink reports success as null and failure as a message, which is passed on
            // unchanged inside Fehler.
            string fehler = await _aktionen.BelegEntwurfOeffnenAsync(entwurf, ct);
            if (fehler != null) return Fehler(fehler);

            // Trim removes the separator space when the first or last name is empty or null.
            var kundenname = kunde.Vorname + " " + kunde.Nachname;
            // The hinweis tells the model plainly that nothing was saved, so it does not report a
            // finished document to the user.
            return JsonSerializer.Serialize(new
            {
                geoeffnet = true,
                typ,
                kunde = kundenname.Trim(),
                positionenAnzahl = positionen.Count,
                hinweis = "Beleg-Editor wurde vorbefuellt geoeffnet. Es ist NICHTS gespeichert - der Benutzer prueft und speichert dort.",
            }, Json);
        }
    }
}
