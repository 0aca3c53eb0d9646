/*
 * Exposes the tools an AI tool loop may call and turns each call into a compact JSON reply for the
 * model. Definitionen rebuilds the list of offered tools on every read from the caller's rights
 * and from which optional parts are active. AusfuehrenAsync parses the call's argument JSON once
 * and dispatches on the tool name to a handler; handlers check rights again, read through the data
 * interface and serialize only short summaries. StatusMeldung and FreundlichesLabel map the same
 * name constants to UI texts. The customer, product and document-draft handlers are shown here;
 * customer search stores its outcome in shared state before building the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BribeRio.Database.Analyse.Diagramme;
using BribeRio.Database.Analyse.Ki.Import;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki
{
    /// <summary>
    /// Tool-Set, das die Tool-Loop-KI ausfuehren darf. Die DEFINITIONEN sind schreibgeschuetzt
    /// (Einbahnstrasse); die Handler arbeiten ausschliesslich ueber <see cref="IAnalyseKiDaten"/>
    /// bzw. die Darstellungs-Builder und liefern KOMPAKTE Zusammenfassungen — geholte Entities
    /// (tausende Tokens) werden NIE ins Kontextfenster des Modells gelegt, nur in
    /// <see cref="Ergebnisse"/>.
    ///
    /// Morphologie: <see cref="Definitionen"/> spiegelt die VORHANDENEN Rechte
    /// — ohne Recht ist das Tool schlicht unsichtbar statt ein
    /// sterbender Endpunkt. Read-only bleibt beim ERFINDEN: <see cref="BelegEntwurfOeffnenAsync"/>
    /// oeffnet lediglich einen entwurfsgeschuetzten Editor und persistiert nichts.
    /// </summary>
    public sealed partial class AnalyseKiTools
    {
        /// <summary>
        /// These string values are the tool names the model sends back; the same constants key
        /// Definitionen, StatusMeldung, FreundlichesLabel and the dispatch switch, so changing a
        /// value renames the tool everywhere at once.
        /// </summary>
        public const string KundenSuchen = "kunden_suchen";
        public const string Kunde360 = "kunde_360";
        public const string BelegeSuchen = "belege_suchen";
        public const string OffenePosten = "offene_posten";
        public const string UmsatzAnalyse = "umsatz_analyse";
        public const string LagerBestand = "lagerbestand";
        public const string VersandStatus = "versand_status";
        public const string LieferantenBestellungen = "lieferanten_bestellungen";
        public const string EmailKommunikation = "email_kommunikation";

        // Artikel-/Belegkontext: Rechnungssituationen ("CD auf Rechnung setzen") brauchen
        // Produktwissen — das LLM darf selbst WERKZEUGE waehlen, um welche zu finden.
        public const string ProduktSuchen = "produkt_suchen";
        /// <summary>
        /// Offered only with the Dokumente right and an injected actions object; the handler checks
        /// both again at call time.
        /// </summary>
        public const string BelegEntwurfOeffnen = "beleg_entwurf_oeffnen";
        /// <summary>
        /// Sole data source for every handler; its Rechte object decides both which tools are
        /// listed and whether a handler answers or refuses.
        /// </summary>
        private readonly IAnalyseKiDaten _daten;
        /// <summary>
        /// Optional; when null, the document-draft tool is left out of Definitionen and its handler
        /// returns an error instead of opening an editor.
        /// </summary>
        private readonly IAnalyseKiAktionen? _aktionen;

        // Datei-Analyse: das Backend ERKENNT, das LLM INTERPRETIERT Spaltenbedeutung
        // und Zuordnungsvorschlaege inhaltlich — parallele Uebergabe als Auftraege.
        public const string DateiUebersicht = "datei_uebersicht";
        /// <summary>
        /// The file-import names differ from their constant names (DateiBelegEntwurf sends
        /// "datei_rechnungsentwurf_erstellen"), so the model must use the string value.
        /// </summary>
        public const string DateiBlattWaehlen = "datei_blatt_waehlen";
        public const string DateiSpalteFestlegen = "datei_spalte_festlegen";
        public const string DateiPositionenZuordnen = "datei_positionen_zuordnen";
        public const string DateiZuordnungFestlegen = "datei_zuordnung_festlegen";
        public const string DateiBelegEntwurf = "datei_rechnungsentwurf_erstellen";

        /// <summary>Import-Sitzungen laufender Unterhaltungen — injiziert VOR dem ersten Aufruf
        /// (null = Datei-Tools ausgeblendet). Ohne Injektion je Instanz eine eigene Sitzung.</summary>
        private BribeRio.Database.Analyse.Ki.Import.AiDateiImportSitzungen? _importSitzungen;

        // Generische Abfrage ueber Sichten (Eigenstaendigkeit):
        // Katalog, Lesezugriff, Standardtabellen, Export.
        public const string SchemaKatalog = "schema_katalog";
        /// <summary>
        /// Together with SchemaKatalog, listed only when HatIrgendeineAnsicht is true.
        /// </summary>
        public const string DatenAbfrage = "daten_abfrage";

        /// <summary>Inline-Grenze: bis hierher bekommt die Loop die Daten ZUM LESEN (sonst nur
        /// die UI-Variante); die UI zeigt bis zu <see cref="AnalyseKiDatenabfrage.UiMaxZeilen"/>.</summary>
        private const int InlineMaxZeilen = 50;
        /// <summary>Vorschau im Ergebnis — Rest nur ueber den Export.</summary>
        private const int VorschauZeilen = 20;

        private AnalyseKiAbfrageAudit? _abfrageAudit;

        // Erzeugung (Standard-Notwendigkeit "Tabelle Erstellen / Exportieren"):
        public const string TabelleAnzeigen = "tabelle_anzeigen";
        /// <summary>
        /// TabelleAnzeigen and ExportErstellen are dispatched to synchronous methods, so they do no
        /// awaited data access in the switch.
        /// </summary>
        public const string ExportErstellen = "export_erstellen";

        // Entwuerfe: eigener laufender StatusStrip mit Bestaetigen/Stornieren.
        public const string EmailEntwurf = "email_entwurf_erstellen";

        /// <summary>
        /// Termin and Aufgabe drafts are offered whenever drafts are active, with no separate right
        /// check in Definitionen.
        /// </summary>
        public const string TerminEntwurf = "termin_entwurf_erstellen";

        public const string AufgabeEntwurf = "aufgabe_entwurf_erstellen";

        /// <summary>
        /// Listed only when both Einkauf and Lager rights are present.
        /// </summary>
        public const string BestellungEntwurf = "bestellung_entwurf_erstellen";

        /// <summary>
        /// Listed only with the Lager right.
        /// </summary>
        public const string UmbuchungEntwurf = "umbuchung_entwurf_erstellen";
        private AnalyseKiEntwurfVerwaltung? _entwuerfe;

        // Kalender
        public const string KalenderTermine = "kalender_termine";

        // Kennzahlen-Katalog + parametrisierte Kunden-Kennzahlen
        // + kleines Bool-Tool "ansicht_vorschlagen".
        public const string KennzahlenKatalog = "kennzahlen_katalog";

        /// <summary>
        /// Both this tool and AnsichtVorschlagen are listed only with the Kunden right;
        /// AnsichtVorschlagen runs synchronously in the dispatch.
        /// </summary>
        public const string KundenKennzahlAbfrage = "kunden_kennzahl_abfrage";
        public const string AnsichtVorschlagen = "ansicht_vorschlagen";

        // Kennzahlen-Limits: Standard fuer Kunden; Menge/Wert/Soll/Haben antworten hart
        // begrenzt auf 5.000.
        private const int KennzahlLimitStandard = 100;
        private const int KennzahlLimitHart = 5000;

        // Tool-Packs / Kurzdurchlauf (Analyse-Manual: Kunde 360, Rechnung pruefen,
        // Auffaellige Rechnungen, Produkt & Lager, E-Mail-Ueberblick, Dashboard).
        // Read-only, KEINE KI im Tool: alle Deutungen (Schritte/Belege/Risiken/Empfehlungen)
        // macht die Tool-Loop-KI aus den strukturierten Daten beim Zusammenfassen.
        public const string KundeEntwicklung = "kunde_entwicklung";

        /// <summary>
        /// Rechnung pruefen and Auffaellige Rechnungen need only Dokumente, while KundeEntwicklung
        /// needs Kunden and Dokumente together.
        /// </summary>
        public const string RechnungPruefen = "rechnung_pruefen";
        public const string RechnungenAuffaellig = "rechnungen_auffaellig";
        public const string ProduktLagerAnalyse = "produkt_lager_analyse";
        public const string EmailUeberblick = "email_ueberblick";
        /// <summary>
        /// Added only when at least one earlier tool made it into the list.
        /// </summary>
        public const string DashboardUeberblick = "dashboard_ueberblick";

        // SQL-Axon (entwurfsgeschuetzt): der KI-Tool-Pfad bekommt zur Sicherheit die
        // read-only SqlAxon-Whitelist.
        public const string SqlAbfrage = "sql_abfrage";

        /// <summary>
        /// Paired with SqlAbfrage under SqlToolVerfuegbar; neither has an entry in StatusMeldung or
        /// FreundlichesLabel, so the UI shows the default "analysiert …" and the raw tool name.
        /// </summary>
        public const string SqlSchemaDetail = "sql_schema_detail";

        /// <summary>Budget korrigierbarer SQL-Fehler PRO ANFRAGE (max. 2).</summary>
        private const int MaxSqlKorrekturen = 2;

        private int _sqlFehlerFolge;
        private IReadOnlyList<AnalyseKiSqlViewSchema>? _sqlSchemaCache;

        private readonly AnalyseKiDatenKatalog _katalog = AnalyseKiDatenKatalog.Standard;

        /// <summary>Ergebnisablage der laufenden Session (je Sitzung, wie Aktionen).
        /// Die UI rendert neue Eintraege als Analyse-Messages; die Loop erfaehrt nur Zaehler.</summary>
        public AnalyseKiErgebnisSpeicher Ergebnisse { get; } = new();

        /// <summary>Darstellungsartefakt-Ablage der Session: die Tool-Loop
        /// fuegt je frischem Analyse-Ergebnis Kacheln + Diagramm-Object an. UI renderer:
        /// <see cref="AnalyseKiDarstellungUi"/>.</summary>
        public List<AnalyseKiDarstellung> Darstellungen { get; } = new();

        private readonly Dictionary<string, string> _ergebnisDefinitionen = new();

        /// <summary>
        /// The data source is required and a null argument throws at once; the actions object may
        /// be omitted, which hides the document-draft tool.
        /// </summary>
        public AnalyseKiTools(IAnalyseKiDaten daten, IAnalyseKiAktionen? aktionen = null)
        {
            // Failing here rather than at the first tool call keeps every later _daten access free
            // of a null check.
            _daten = daten ?? throw new ArgumentNullException(nameof(daten));
            _aktionen = aktionen;
        }

        /// <summary>
        /// Builds a new list on each read, so a change to rights or to the draft and file-import
        /// state shows up at the next read. Entries are appended in the order of the checks below.
        /// </summary>
        public IReadOnlyList<AnalyseKiToolDefinition> Definitionen
        {
            get
            {
                var defs = new List<AnalyseKiToolDefinition>();
                // Jedes Tool ist durch ein EIGENES Recht begrenzt; die temporaere
                // Analyse-Datei-Quelle ist gegen die angehaengte Aufrufer-Sitzung begrenzt.
                if (_daten.Rechte.Kunden) { defs.Add(DefKundenSuchen); defs.Add(DefKunde360); }
                // Document search and product search share the Dokumente right; product search
                // supplies the produktId values the draft tool needs.
                if (_daten.Rechte.Dokumente) defs.Add(DefBelegeSuchen);
                if (_daten.Rechte.Dokumente) defs.Add(DefProduktSuchen);
                // Needs the actions object as well, matching the guard in
                // BelegEntwurfOeffnenAsync.
                if (_daten.Rechte.Dokumente && _aktionen != null) defs.Add(DefBelegEntwurfOeffnen);
                if (_daten.Rechte.Buchhaltung) { defs.Add(DefOffenePosten); defs.Add(DefUmsatzAnalyse); }
                if (_daten.Rechte.Lager) defs.Add(DefLagerBestand);
                if (_daten.Rechte.Versand) defs.Add(DefVersandStatus);
                if (_daten.Rechte.Einkauf) defs.Add(DefLieferantenBestellungen);
                if (_daten.Rechte.Kalender) defs.Add(DefKalenderTermine);
                // E-mail history is tied to the Kunden right, not to a right of its own.
                if (_daten.Rechte.Kunden) defs.Add(DefEmailKommunikation);
                // Abfrage-Saeule (Katalog + Abfrage + Tabelle + Export): braucht
                // irgendeine Daten-Rolle, sonst Dead-End
                if (HatIrgendeineAnsicht) { defs.Add(DefSchemaKatalog); defs.Add(DefDatenAbfrage); }
                // The SQL pair sits between the query tools and the table/export tools and has its
                // own availability flag independent of HatIrgendeineAnsicht.
                if (SqlToolVerfuegbar) { defs.Add(DefSqlAbfrage); defs.Add(DefSqlSchemaDetail); }
                // Table and export need the same condition as catalog and query, because without
                // any view there is nothing to show or export.
                if (HatIrgendeineAnsicht) { defs.Add(DefTabelleAnzeigen); defs.Add(DefExportErstellen); }
                // Key-figure catalog, customer key-figure query and view proposal all hang on the
                // Kunden right.
                if (_daten.Rechte.Kunden)
                {
                    defs.Add(DefKennzahlenKatalog);
                    defs.Add(DefKundenKennzahlAbfrage);
                    defs.Add(DefAnsichtVorschlagen);
                }
                // Tool-Packs / Kurzdurchlauf: Kunde 360 + Rechnung pruefen brauchen das
                // VOLLE Pack, die reinen Rechnungs-/Lager-/Mail-Teile ihre Ressortrechte.
                if (_daten.Rechte.Kunden && _daten.Rechte.Dokumente)
                    defs.Add(DefKundeEntwicklung);
                // Invoice checks need only Dokumente.
                if (_daten.Rechte.Dokumente)
                {
                    defs.Add(DefRechnungPruefen);
                    defs.Add(DefRechnungenAuffaellig);
                }
                // Product and stock analysis needs only the Lager right.
                if (_daten.Rechte.Lager)
                    defs.Add(DefProduktLagerAnalyse);
                // The e-mail overview, like e-mail history, depends on the Kunden right.
                if (_daten.Rechte.Kunden)
                    defs.Add(DefEmailUeberblick);
                // Dashboard-Ueberblick: read-only Zusammenstellung, braucht zumindest eines
                // der Ressortrechte (ansonsten waere das Tool Dead-End).
                if (defs.Count > 0)
                    defs.Add(DefDashboardUeberblick);
                // The draft block comes after the dashboard check, so draft tools alone never
                // cause the dashboard tool to be listed; moving this block above that check would
                // change when the dashboard appears.
                if (EntwuerfeAktiv)
                {
                    // The e-mail draft additionally needs Kunden; the other drafts need only the
                    // rights named here.
                    if (_daten.Rechte.Kunden)
                        defs.Add(DefEmailEntwurf);
                    defs.Add(DefTerminEntwurf);
                    defs.Add(DefAufgabeEntwurf);
                    if (_daten.Rechte.Einkauf && _daten.Rechte.Lager)
                        defs.Add(DefBestellungEntwurf);
                    if (_daten.Rechte.Lager)
                        defs.Add(DefUmbuchungEntwurf);
                }

                // File-import tools need an active import and the Dokumente right; the last one,
                // which creates an invoice draft, also needs drafts to be active.
                if (DateiImportAktiv && _daten.Rechte.Dokumente)
                {
                    defs.Add(DefDateiUebersicht);
                    defs.Add(DefDateiBlattWaehlen);
                    defs.Add(DefDateiSpalteFestlegen);
                    defs.Add(DefDateiPositionenZuordnen);
                    defs.Add(DefDateiZuordnungFestlegen);
                    if (EntwuerfeAktiv)
                        defs.Add(DefDateiBelegEntwurf);
                }
                // The caller gets the concrete list typed as read-only; an empty list means no
                // tool at all is offered.
                return defs;
            }
        }

        /// <summary>Menschenlesbare Status-Meldung fuer <c>tool_use</c> (UI → StatusStrip).</summary>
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
            EmailKommunikation => "✉\uFE0F Lese E-Mail-Verlauf …",
            ProduktSuchen => "🔎 Suche Artikel …",
            BelegEntwurfOeffnen => "📝 Öffne Beleg-Editor …",
            KundeEntwicklung => "📈 Analysiere Kundenentwicklung …",
            RechnungPruefen => "🧾 Prüfe Rechnung …",
            RechnungenAuffaellig => "🚨 Suche auffällige Rechnungen …",
            ProduktLagerAnalyse => "📦 Analysiere Produkte & Lager …",
            EmailUeberblick => "✉\uFE0F Sichte E-Mail-Eingang …",
            DashboardUeberblick => "🧭 Stelle Tagesüberblick zusammen …",
            EmailEntwurf => "✍\uFE0F Formuliere E-Mail-Entwurf …",
            TerminEntwurf => "📅 Bereite Termin-Entwurf vor …",
            AufgabeEntwurf => "☑\uFE0F Bereite Aufgaben-Entwurf vor …",
            BestellungEntwurf => "🛒 Bereite Bestell-Entwurf vor …",
            UmbuchungEntwurf => "🔀 Bereite Umbuchung vor …",
            DateiUebersicht => "📄 Analysiere Datei …",
            DateiBlattWaehlen => "📑 Wähle Tabellenblatt …",
            DateiSpalteFestlegen => "🧭 Ordne Spalte zu …",
            DateiPositionenZuordnen => "🔗 Ordne Positionen den Produkten zu …",
            DateiZuordnungFestlegen => "✔\uFE0F Übernehme Zuordnung …",
            DateiBelegEntwurf => "🧾 Bereite Rechnungsentwurf vor …",
            SchemaKatalog => "🗂\uFE0F Lese Datenkatalog …",
            DatenAbfrage => "🧮 Frage Daten ab …",
            TabelleAnzeigen => "📋 Baue Tabelle …",
            ExportErstellen => "📁 Bereite Export vor …",
            KennzahlenKatalog => "📚 Lade Kennzahlen-Katalog …",
            KundenKennzahlAbfrage => "🧮 Berechne Kunden-Kennzahlen …",
            AnsichtVorschlagen => "🗂\uFE0F Baue Ansicht-Vorschau …",
            _ => "analysiert …"
        };

        /// <summary>Menschenlesbares Label (UI-Kachel der Analyse).</summary>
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
            _ => toolName
        };

        /// <summary>
        /// Never lets a data or validation exception escape: every failure other than cancellation
        /// comes back as an error string the model can read. Example: arguments "{bad" make
        /// JsonDocument.Parse throw a JsonException, which returns Fehler with the parser's
        /// message.
        /// </summary>
        public async Task<string> AusfuehrenAsync(AnalyseKiToolAufruf call, System.Threading.CancellationToken ct)
        {
            try
            {
                // Null, empty or whitespace arguments become "{}", so handlers see an empty object
                // and report the missing parameter themselves. The document is disposed when the
                // method leaves, so a handler must not keep the JsonElement after it returns.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(call.ArgumenteJson) ? "{}" : call.ArgumenteJson);
                var p = doc.RootElement;

                // Each branch awaits its handler inside this try block, so the parsed document
                // stays alive for the whole call and handler exceptions reach the catch below; an
                // unknown name yields an error reply, not an exception.
                return call.Name switch
                {
                    KundenSuchen => await KundenSuchenAsync(p, ct),
                    Kunde360 => await Kunde360Async(p, ct),
                    BelegeSuchen => await BelegeSuchenAsync(p, ct),
                    OffenePosten => await OffenePostenAsync(p, ct),
                    UmsatzAnalyse => await UmsatzAnalyseAsync(p, ct),
                    LagerBestand => await LagerBestandAsync(p, ct),
                    VersandStatus => await VersandStatusAsync(p, ct),
                    LieferantenBestellungen => await LieferantenBestellungenAsync(p, ct),
                    KalenderTermine => await KalenderTermineAsync(p, ct),
                    EmailKommunikation => await EmailKommunikationAsync(p, ct),
                    ProduktSuchen => await ProduktSuchenAsync(p, ct),
                    BelegEntwurfOeffnen => await BelegEntwurfOeffnenAsync(p, ct),
                    KundeEntwicklung => await KundeEntwicklungAsync(p, ct),
                    RechnungPruefen => await RechnungPruefenAsync(p, ct),
                    RechnungenAuffaellig => await RechnungenAuffaelligAsync(p, ct),
                    ProduktLagerAnalyse => await ProduktLagerAnalyseAsync(p, ct),
                    EmailUeberblick => await EmailUeberblickAsync(p, ct),
                    DashboardUeberblick => await DashboardUeberblickAsync(p, ct),
                    EmailEntwurf => await EmailEntwurfAsync(p, ct),
                    TerminEntwurf => await TerminEntwurfAsync(p, ct),
                    AufgabeEntwurf => await AufgabeEntwurfAsync(p, ct),
                    BestellungEntwurf => await BestellungEntwurfAsync(p, ct),
                    UmbuchungEntwurf => await UmbuchungEntwurfAsync(p, ct),
                    DateiUebersicht or DateiBlattWaehlen or DateiPositionenZuordnen
                        or DateiZuordnungFestlegen or DateiSpalteFestlegen or DateiBelegEntwurf
                        => await DateiToolAsync(call.Name, p, ct),
                    SchemaKatalog => await SchemaKatalogAsync(ct),
                    DatenAbfrage => await DatenAbfrageAsync(p, ct),
                    SqlAbfrage => await SqlAbfrageAsync(p, ct),
                    SqlSchemaDetail => await SqlSchemaDetailAsync(p, ct),
                    KennzahlenKatalog => KennzahlenKatalogTool(),
                    KundenKennzahlAbfrage => await KundenKennzahlAbfrageAsync(p, ct),
                    AnsichtVorschlagen => AnsichtVorschlagenTool(p),
                    TabelleAnzeigen => TabelleAnzeigenTool(p),
                    ExportErstellen => ExportErstellenTool(p),
                    _ => Fehler($"Unbekanntes Tool '{call.Name}'.")
                };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Daten-/Validierungsfehler gehen als Tool-Error ans Modell (keine rohen
                // Exceptions ohne definiertes Fehlerbild).
                return Fehler(ex.Message);
            }
        }

        /// <summary>
        /// Either a search term or sortierung "neueste" is required. Named searches also try umlaut
        /// spellings and fall back to a similarity search; the outcome is stored through
        /// SetzeKundensuche and then serialized from LetzteKundensuche.
        /// </summary>
        private async Task<string> KundenSuchenAsync(JsonElement args, System.Threading.CancellationToken ct)
        {
            // Ohne Kunden-Recht keine Kundensuche.
            if (!_daten.Rechte.Kunden)
                return Fehler("Keine Berechtigung fuer Kundendaten.");
            // A missing property or a non-string value both count as no search term.
            var suchbegriff = TryString(args, "suchbegriff");
            // Sortierung ist unabhaengig vom Suchbegriff anwendbar — wer nur die
            // ZULETZT ANGELEGTEN Kunden fragt ("Wie viele Kunden wurden heute
            // eingegeben?"), soll das ohne Freitextsuche bekommen.
            var sortierung = TryString(args, "sortierung");
            // Compared case-insensitively, so "Neueste" and "NEUESTE" also select newest-first.
            var neueste = string.Equals(sortierung, "neueste", StringComparison.OrdinalIgnoreCase);

            // A call with neither a term nor "neueste" is refused without touching the data.
            if (string.IsNullOrWhiteSpace(suchbegriff) && !neueste)
                return Fehler("Parameter 'suchbegriff' fehlt.");
            // The requested count is limited to 1 to 10: missing gives 10, 0 gives 1 and 25 gives
            // 10.
            var max = Math.Clamp(TryIntOpt(args, "max") ?? 10, 1, 10);
            // Whitespace-only terms count as unnamed, so they take the newest-customers path when
            // "neueste" is set.
            bool benannteSuche = !string.IsNullOrWhiteSpace(suchbegriff);
            // Named searches fetch at least six rows even for a smaller max: max 3 fetches 6 and
            // max 10 fetches 10; unnamed searches fetch exactly max.
            var suchMax = benannteSuche ? Math.Max(6, max) : max;
            var kunden = benannteSuche
                ? await KundenMitVariantenSuchenAsync(suchbegriff!, suchMax, ct)
                : await _daten.NeuesteKundenAsync(suchMax, ct);

            // "neueste" sortiert nach KundenID absteigend — die KundenID ist in
            // diesem System die verlaessliche chronologische Reihenfolge (steigend
            // = Anlagereihenfolge).
            if (neueste) kunden = kunden.OrderByDescending(k => k.ID).ToList();

            // Any hit from the first query counts as Exact, including newest-customer lists
            // without a term.
            var matchArt = kunden.Count > 0
                ? AnalyseKiKundenMatchArt.Exact
                : AnalyseKiKundenMatchArt.Empty;
            // The similarity fallback runs only for named searches that found nothing. It runs
            // after the "neueste" sort, so fuzzy hits keep their own order even when "neueste" was
            // asked for.
            if (benannteSuche && kunden.Count == 0)
            {
                // The fallback searches with the original term, not with the umlaut variants.
                kunden = await AehnlicheKundenSuchenAsync(suchbegriff!, ct);
                // An empty fallback keeps Empty, so an empty reply always reports matchArt
                // "empty".
                matchArt = kunden.Count > 0
                    ? AnalyseKiKundenMatchArt.Fuzzy
                    : AnalyseKiKundenMatchArt.Empty;
            }
            // Exakte Treffer alphabetisch nach Anzeigename, bei Gleichstand nach ID —
            // so bleibt die Reihenfolge der Kandidaten stabil.
            if (benannteSuche && !neueste && matchArt == AnalyseKiKundenMatchArt.Exact)
                kunden = kunden
                    .OrderBy(KundenAnzeigename, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(k => k.ID)
                    .ToArray();
            // Receives max, not suchMax, so the stored result can be limited below the fetched
            // rows. LetzteKundensuche is read right after, so the reply depends on this call
            // storing its state first.
            SetzeKundensuche(matchArt, kunden, benannteSuche, max);
            // Kandidaten, AuswahlErforderlich and HatWeitereTreffer below all come from this
            // stored result rather than from the raw list.
            var treffer = LetzteKundensuche;
            // matchArt is sent in lower case, as "exact", "fuzzy" or "empty"; erstellt is passed
            // through as stored on the candidate.
            return JsonSerializer.Serialize(new
            {
                treffer = treffer.Kandidaten.Count,
                matchArt = matchArt.ToString().ToLowerInvariant(),
                auswahlErforderlich = treffer.AuswahlErforderlich,
                hatWeitereTreffer = treffer.HatWeitereTreffer,
                kandidaten = treffer.Kandidaten.Select(k => new
                {
                    id = k.KundeId,
                    kundennr = k.KundenNr,
                    name = k.Anzeigename,
                    ort = k.Ort,
                    erstellt = k.Erstellt
                })
            }, Json);
        }

        /// <summary>Rohwert eines Erstelldatums (teils de-DE-Text je nach Anlageweg)
        /// gegen de-DE, dann invariant parsen → ein <c>yyyy-MM-dd</c> (ISO) fuer die KI.
        /// Unparsbar → Rohwert ehrlich durchreichen.</summary>
        private static string? ErstelltText(string? erstelldatum)
        {
            // Null, empty and whitespace values return null, so the field is left empty.
            if (string.IsNullOrWhiteSpace(erstelldatum)) return null;
            // German formatting is tried first, so a day.month.year text is read with day before
            // month; only if that fails is the invariant culture tried.
            if (!DateTime.TryParse(erstelldatum, System.Globalization.CultureInfo.GetCultureInfo("de-DE"),
                    System.Globalization.DateTimeStyles.None, out var d)
                && !DateTime.TryParse(erstelldatum, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out d))
                return erstelldatum;
            // A successful parse keeps only the date part, so a value with a time of day loses the
            // time.
            return d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Starts with the term as given, then runs one more query per umlaut variant and appends
        /// only customers whose ID is not yet in the list. Example with max 6: four hits for
        /// "Mueller" plus three for "Müller", one of them already present, gives six customers and
        /// stops.
        /// </summary>
        private async Task<IReadOnlyList<Kunde>> KundenMitVariantenSuchenAsync(
            string begriff, int max, System.Threading.CancellationToken ct)
        {
            // The first query's own results are taken as returned, without a duplicate check.
            var ergebnis = new List<Kunde>(await _daten.KundenSuchenAsync(begriff, max, ct));
            // Umlaut-Schreibweisen (ae/ä, oe/ö, ue/ü, ss/ß) ergaenzend suchen, bis das
            // Limit erreicht ist; Dubletten nach ID werden uebersprungen.
            foreach (var variante in UmlautVarianten(begriff))
            {
                // Stops before issuing a further query once the limit is reached, so a full first
                // result costs no extra queries.
                if (ergebnis.Count >= max)
                    break;

                foreach (var kunde in await _daten.KundenSuchenAsync(variante, max, ct))
                {
                    if (ergebnis.Count >= max)
                        break;
                    // A linear scan by ID; with at most 10 entries this stays small.
                    if (ergebnis.All(e => e.ID != kunde.ID))
                        ergebnis.Add(kunde);
                }
            }
            return ergebnis;
        }

        /// <summary>
        /// Yields at most two strings, the ASCII spelling and the umlaut spelling, and only those
        /// that differ from the input. Example: "Müller" yields "Mueller" only; "Mueller" yields
        /// "Müller" only; "Meier" yields nothing.
        /// </summary>
        private static IEnumerable<string> UmlautVarianten(string begriff)
        {
            // ß becomes "ss" here, but the reverse pass below does not turn "ss" back into ß.
            var auf = begriff.Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
                .Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue");
            if (!string.Equals(auf, begriff, StringComparison.Ordinal))
                yield return auf;

            // Every "ae", "oe" and "ue" pair in the term is converted, wherever it appears.
            var zu = begriff.Replace("ae", "ä").Replace("oe", "ö").Replace("ue", "ü")
                .Replace("Ae", "Ä").Replace("Oe", "Ö").Replace("Ue", "Ü");
            if (!string.Equals(zu, begriff, StringComparison.Ordinal))
                yield return zu;
        }

        /// <summary>
        /// Needs the Dokumente right and a non-empty term; the returned produktId values are what
        /// the draft tool expects in its positions.
        /// </summary>
        private async Task<string> ProduktSuchenAsync(JsonElement args, System.Threading.CancellationToken ct)
        {
            if (!_daten.Rechte.Dokumente) return Fehler("Keine Berechtigung fuer Belege/Artikel.");
            var begriff = TryString(args, "suchbegriff");
            if (string.IsNullOrWhiteSpace(begriff)) return Fehler("Parameter 'suchbegriff' fehlt.");
            // Same limit rule as customer search: 1 to 10, default 10.
            var max = Math.Clamp(TryIntOpt(args, "max") ?? 10, 1, 10);
            // The limit is passed to the data layer as is; the reply reports however many products
            // it returns.
            var produkte = await _daten.ProdukteSuchenAsync(begriff, max, ct);
            return JsonSerializer.Serialize(new
            {
                treffer = produkte.Count,
                produkte = produkte.Select(p => new
                {
                    produktId = p.ProduktID,
                    artikelnr = p.ArtikelNr,
                    bezeichnung = p.Bezeichnung,
                    einheit = p.Einheit,
                    verkaufspreisNetto = p.VerkaufspreisNetto,
                    verkaufspreisBrutto = p.VerkaufspreisBrutto,
                    umsatzsteuerProzent = p.UmsatzsteuerProzent
                })
            }, Json);
        }

        /// <summary>
        /// Validates type, customer and positions, then asks the actions object to open a prefilled
        /// editor; nothing is saved, and an error text from the actions object is passed back to
        /// the model.
        /// </summary>
        private async Task<string> BelegEntwurfOeffnenAsync(JsonElement args, System.Threading.CancellationToken ct)
        {
            if (!_daten.Rechte.Dokumente) return Fehler("Keine Berechtigung fuer Belege.");
            // Repeats the check from Definitionen because a call can name a tool that was not
            // offered.
            if (_aktionen == null) return Fehler("Beleg-Aktionen sind in dieser Umgebung nicht verfuegbar.");
            // Matched case-insensitively against BelegTypen, and the list's own spelling is kept,
            // so "rechnung" becomes the entry as listed there.
            var typ = BelegTypen.FirstOrDefault(t =>
                string.Equals(t, TryString(args, "typ"), StringComparison.OrdinalIgnoreCase));
            if (typ == null)
                return Fehler("Parameter 'typ' muss Angebot|Rechnung|Auftrag sein.");
            // kundeId is required; the error text tells the model to take it from kunden_suchen.
            if (!TryInt(args, "kundeId", out var kundeId))
                return Fehler("Parameter 'kundeId' fehlt (id aus kunden_suchen).");
            // The customer is loaded first, both to reject unknown IDs and to build the name in
            // the reply.
            var kunde = await _daten.KundeLadenAsync(kundeId, ct);
            if (kunde == null) return Fehler($"Kunde {kundeId} nicht gefunden.");

            var positionen = new List<AnalyseKiBelegPosition>();
            // A missing or non-array "positionen" leaves the list empty and ends in the error
            // below.
            if (args.TryGetProperty("positionen", out var pos) && pos.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                // Entries without a positive produktId are skipped silently instead of failing the
                // whole call.
                foreach (var x in pos.EnumerateArray())
                    if (TryInt(x, "produktId", out var produktId) && produktId > 0)
                    {
                        // A missing quantity defaults to 1, and zero or negative values are raised
                        // to 1: menge -2 becomes 1, while 0.5 stays 0.5.
                        var menge = TryDecimalOpt(x, "menge") ?? 1m;
                        if (menge <= 0) menge = 1m;
                        positionen.Add(new AnalyseKiBelegPosition { ProduktId = produktId, Menge = menge });
                    }
            }
            // Refused if every entry was skipped, so the editor never opens without at least one
            // position.
            if (positionen.Count == 0)
                return Fehler("Parameter 'positionen' fehlt oder ist leer (produktId aus produkt_suchen).");

            // Only type, customer ID and product/quantity pairs are handed over; prices are not
            // set here.
            var entwurf = new AnalyseKiBelegEntwurf
            {
                Typ = typ,
                KundeId = kundeId,
                Positionen = positionen
            };
            // A null return means the editor opened; any other value is an error message.
            var rest = await _aktionen.BelegEntwurfOeffnenAsync(entwurf, ct);
            if (rest != null) return Fehler(rest);

            // The name is first name and last name joined by a space and trimmed, so a missing
            // first name leaves no leading space.
            return JsonSerializer.Serialize(new
            {
                oeffnet = true,
                belegart = typ,
                kunde = (kunde.Vorname + " " + kunde.Nachname).Trim(),
                positionenUebergeben = positionen.Count,
                hinweis = "Beleg-Editor wurde vorbefuellt geoeffnet. Es ist NICHTS gespeichert - "
                          + "der Benutzer prueft und speichert dort."
            }, Json);
        }
    }
}
