/*
 * Describes which business data an AI client reaching the system over MCP may query. Each entry
 * pairs a view with the source table or database view it reads, a permission area, and its exposed
 * fields. Each field maps a public lower-case name to a SQL expression written against the table
 * alias t, with a value type and an optional list of expected values. Two shared CASE expressions
 * turn integer status codes into readable text. Ansicht resolves a view by name, and
 * NichtVorhanden lists business areas that have no data, each with the closest available
 * substitute.
 */
namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Fachlicher Datenkatalog für Auswertungen durch KI-Anbindungen über MCP.
/// Jede Ansicht projiziert nur fachliche Spalten der Quelltabellen, damit sensible
/// Daten wie Passwörter, E-Mail-Zugangsdaten oder API-Schlüssel nie durchsuchbar
/// oder rückgebbar sind.
/// </summary>
public sealed class AnalyseKiDatenKatalog
{
    /// <summary>Statuswerte für Belege (dbo.Dokumente.DokumentStatus).</summary>
    private static readonly string[] BelegStatusWerte =
    {
        "Entwurf", "Offen", "Teilweise bezahlt", "Abgeschlossen", "Ueberfaellig",
        "Abgemahnt", "Storniert", "Storno", "Erstellt",
        "Ausgestellt / Gebucht", "Versendet", "Angenommen", "Abgelehnt", "Abgelaufen",
        "Mit Auftrag", "Ohne Auftrag",
        "Mit Bezug", "Teilweise zurückgegeben", "Vollständig zurückgegeben",
    };

    /// <summary>Zahlungsstatus aus der UI (Dokumente.ZahlungStatus, nullable).</summary>
    private static readonly string[] ZahlungStatusWerte = { "Offen", "Teilweise bezahlt", "Bezahlt", "Abgeschlossen" };

    /// <summary>
    /// dbo.shipments.status ist int (ShipmentStatus): Entwurf=0, Offen=10, InBearbeitung=20,
    /// Gepackt=30, LabelErstellt=40, Versendet=50, InZustellung=60, Zugestellt=70,
    /// Zustellproblem=80, Retour=90, Storniert=100.
    /// </summary>
    private const string SendungStatusSql =
        "CASE t.status\r\n" +
        "    WHEN 0 THEN N'Entwurf' WHEN 10 THEN N'Offen' WHEN 20 THEN N'In Bearbeitung'\r\n" +
        "    WHEN 30 THEN N'Gepackt' WHEN 40 THEN N'Label erstellt' WHEN 50 THEN N'Versendet'\r\n" +
        "    WHEN 60 THEN N'In Zustellung' WHEN 70 THEN N'Zugestellt' WHEN 80 THEN N'Zustellproblem'\r\n" +
        "    WHEN 90 THEN N'Retour' WHEN 100 THEN N'Storniert'\r\n" +
        "    ELSE CONCAT(N'Unbekannt (', t.status, N')') END";

    /// <summary>
    /// dbo.EinkaufBestellungen.Status ist int (EinkaufDokumentStatus): Entwurf=0, Bestellt=1,
    /// TeilweiseGeliefert=2, Geliefert=3, Storniert=4, Angefragt=5, Abgeschlossen=6,
    /// Zugestellt=7, Gesendet=8.
    /// </summary>
    private const string BestellStatusSql =
        "CASE t.Status\r\n" +
        "    WHEN 0 THEN N'Entwurf' WHEN 1 THEN N'Bestellt' WHEN 2 THEN N'Teilweise geliefert'\r\n" +
        "    WHEN 3 THEN N'Geliefert' WHEN 4 THEN N'Storniert' WHEN 5 THEN N'Angefragt'\r\n" +
        "    WHEN 6 THEN N'Abgeschlossen' WHEN 7 THEN N'Zugestellt' WHEN 8 THEN N'Gesendet'\r\n" +
        "    ELSE CONCAT(N'Unbekannt (', t.Status, N')') END";

    /// <summary>
    /// Holds the queryable views. The default is an empty array rather than null, so Ansicht and
    /// any enumeration work on a bare instance. Because the property is init-only, a catalog's view
    /// list can be replaced only through an object initializer such as the one that builds
    /// Standard.
    /// </summary>
    public IReadOnlyList<AnalyseKiAnsicht> Ansichten { get; init; } = Array.Empty<AnalyseKiAnsicht>();

    /// <summary>Bewusste Auslassungen des Katalogs: fachliche Domänen ohne eigene Datenbasis.</summary>
    public IReadOnlyList<AnalyseKiFehlendeDomaene> NichtVorhanden { get; init; } = Array.Empty<AnalyseKiFehlendeDomaene>();

    /// <summary>
    /// Scans Ansichten in order and returns the first view whose Name equals the argument under
    /// ordinal, case-insensitive comparison. For example, "Belege" and "BELEGE" both resolve to the
    /// "belege" view. If two views differed only in case, only the earlier one could ever be found.
    /// An unknown name, an empty string or null matches nothing, so the result is null and callers
    /// must check for it.
    /// </summary>
    public AnalyseKiAnsicht? Ansicht(string name) =>
        Ansichten.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A single shared catalog built once when the type is initialized, holding ten views and six
    /// documented gaps. The status CASE constants change what filters compare against. Shipment
    /// status 40 reads as 'Label erstellt', while an unlisted code such as 15 becomes 'Unbekannt
    /// (15)' instead of NULL, so a new enum member stays visible but falls outside the status lists
    /// given here. Yes/no fields wrap their columns in ISNULL(..., 0), so a NULL flag counts as
    /// false and matches a filter for false. The customer creation date tries style 104
    /// (day.month.year), then 126 (ISO 8601), then the default conversion, and yields NULL only
    /// when all three fail.
    /// </summary>
    public static AnalyseKiDatenKatalog Standard { get; } = new()
    {
        Ansichten = new[]
        {
            // ---------------------------------------------------------------
            new AnalyseKiAnsicht
            {
                // A view's Name is the key Ansicht matches case-insensitively, so it must stay
                // unique across views even when case is ignored. Field names such as 'typ',
                // 'bezahlt', 'storniert' and 'datum' are also quoted inside this Beschreibung
                // text, so renaming a field means updating the text as well. On this view the
                // 'typ' list is marked exhaustive, while the status list from BelegStatusWerte is
                // not, matching the hint in its description that op=enthaelt is the fallback for
                // status values outside the list.
                Name = "belege",
                Beschreibung = "Alle Verkaufsbelege jeder Belegart (Rechnung, Angebot, Auftrag, Lieferschein, Gutschrift, "
                             + "Proforma-Rechnung, Mahnung, Stornorechnung, Abschlags-/Schlussrechnung ...). Die vollstaendige Werteliste "
                             + "steht beim Feld 'typ' - RATE die Schreibweise nie. Offene RECHNUNG = typ='Rechnung' UND "
                             + "bezahlt=false UND storniert=false; ohne typ-Filter zaehlst du Angebote und Lieferscheine mit. Neueste "
                             + "Belege = nach 'datum' absteigend sortieren.",
                Rechte = AnalyseKiRechteBereich.Dokumente,
                SqlTabelle = "dbo.Dokumente",
                Felder = new[]
                {
                    new AnalyseKiFeld { Name = "id", Beschreibung = "Interne Beleg-ID (fuer beleg:ID-Links)", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.ID" },
                    new AnalyseKiFeld { Name = "nr", Beschreibung = "Belegnummer", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.Nr" },
                    new AnalyseKiFeld
                    {
                        Name = "typ",
                        Beschreibung = "Belegart. Vollstaendige Liste unter erlaubteWerte.",
                        Typ = AnalyseKiFeldTyp.Text,
                        SqlAusdruck = "t.DokumentTyp",
                        ErlaubteWerte = AnalyseKiBelegartVokabular.Alle,
                        WerteSindAbschliessend = true,
                        Vokabular = AnalyseKiWertVokabular.Belegart,
                    },
                    new AnalyseKiFeld
                    {
                        Name = "status",
                        Beschreibung = "Belegstatus. Das Vokabular haengt an der Belegart und ist gewachsen - die "
                                     + "Liste ist ein Hinweis, kein Vollstaendigkeitsversprechen. Im Zweifel "
                                     + "op=enthaelt nutzen.",
                        Typ = AnalyseKiFeldTyp.Text,
                        SqlAusdruck = "t.DokumentStatus",
                        ErlaubteWerte = BelegStatusWerte,
                    },
                    new AnalyseKiFeld { Name = "zahlung_status", Beschreibung = "Zahlungsstatus des Belegs (Hinweisliste, nicht abschliessend).", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.ZahlungStatus", ErlaubteWerte = ZahlungStatusWerte },
                    new AnalyseKiFeld { Name = "datum", Beschreibung = "Belegdatum", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.Datum" },
                    new AnalyseKiFeld { Name = "kunde_id", Beschreibung = "Kunden-ID (fuer kunde:ID-Links)", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.KundeId" },
                    new AnalyseKiFeld { Name = "kunde_name", Beschreibung = "Kundenname", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "LTRIM(RTRIM(CONCAT(t.KundeVorname, N' ', t.KundeNachname)))" },
                    new AnalyseKiFeld { Name = "netto", Beschreibung = "Nettobetrag EUR", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.Netto" },
                    new AnalyseKiFeld { Name = "brutto", Beschreibung = "Bruttobetrag EUR", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.Brutto" },
                    new AnalyseKiFeld { Name = "bezahlt", Beschreibung = "Bezahlt ja/nein", Typ = AnalyseKiFeldTyp.JaNein, SqlAusdruck = "ISNULL(t.Bezahlt, 0)" },
                    new AnalyseKiFeld { Name = "storniert", Beschreibung = "Storniert ja/nein", Typ = AnalyseKiFeldTyp.JaNein, SqlAusdruck = "ISNULL(t.Storniert, 0)" },
                },
            },
            // ---------------------------------------------------------------
            new AnalyseKiAnsicht
            {
                Name = "kunden",
                Beschreibung = "Kundenstammdaten. Neukunden = nach 'erstellt' filtern/sortieren.",
                Rechte = AnalyseKiRechteBereich.Kunden,
                SqlTabelle = "dbo.Kunden",
                Felder = new[]
                {
                    new AnalyseKiFeld { Name = "id", Beschreibung = "Kunden-ID (fuer kunde:ID-Links)", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.ID" },
                    new AnalyseKiFeld { Name = "kunden_nr", Beschreibung = "Kundennummer", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.KundenNr" },
                    new AnalyseKiFeld { Name = "name", Beschreibung = "Vor- und Nachname", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "LTRIM(RTRIM(CONCAT(t.Vorname, N' ', t.Nachname)))" },
                    new AnalyseKiFeld { Name = "firma_name", Beschreibung = "Firmenname/Namenszusatz - bei Geschaeftskunden steht der Name HIER, nicht in name.", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.FirmaNameZusatz" },
                    new AnalyseKiFeld { Name = "vorname", Beschreibung = "Vorname", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.Vorname" },
                    new AnalyseKiFeld { Name = "nachname", Beschreibung = "Nachname/Firma", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.Nachname" },
                    new AnalyseKiFeld { Name = "ort", Beschreibung = "Ort", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.Ort" },
                    // Erstelldatum ist teils als TT.MM.JJJJ, teils ISO gespeichert – der
                    // COALESCE-Ausdruck liefert ein sortier- und vergleichbares datetime2.
                    new AnalyseKiFeld { Name = "erstellt", Beschreibung = "Anlagedatum", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "COALESCE(TRY_CONVERT(datetime2, t.Erstelldatum, 104), TRY_CONVERT(datetime2, t.Erstelldatum, 126), TRY_CONVERT(datetime2, t.Erstelldatum))" },
                },
            },
            // ---------------------------------------------------------------
            new AnalyseKiAnsicht
            {
                Name = "umsatz_fakten",
                Beschreibung = "Umsatz-/Margen-Fakten je Rechnungsposition (stornobereinigt, vorzeichenbehaftet). Bevorzugte Quelle "
                             + "fuer Umsatz-Kennzahlen; Gruppierung nach kunde_id, produkt_id oder kategorie moeglich. Enthaelt nur umsatzrelevante Belegarten.",
                Rechte = AnalyseKiRechteBereich.Buchhaltung,
                SqlTabelle = "dbo.vw_StatistikPositionEffektiv",
                Felder = new[]
                {
                    new AnalyseKiFeld { Name = "kunde_id", Beschreibung = "Kunden-ID", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.kunde_id" },
                    new AnalyseKiFeld { Name = "dokument_id", Beschreibung = "Beleg-ID (fuer beleg:ID-Links)", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.dokument_id" },
                    new AnalyseKiFeld { Name = "belegart", Beschreibung = "Belegart der Position", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.dokument_art", ErlaubteWerte = AnalyseKiBelegartVokabular.Alle, WerteSindAbschliessend = true, Vokabular = AnalyseKiWertVokabular.Belegart },
                    new AnalyseKiFeld { Name = "datum", Beschreibung = "Rechnungsdatum", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.rechnungsdatum" },
                    new AnalyseKiFeld { Name = "produkt_id", Beschreibung = "Produkt-ID (fuer produkt:ID-Links)", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.produkt_id" },
                    new AnalyseKiFeld { Name = "artikel_nr", Beschreibung = "Artikelnummer zum Belegzeitpunkt", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.artikelnr_snapshot" },
                    new AnalyseKiFeld { Name = "bezeichnung", Beschreibung = "Produktbezeichnung zum Belegzeitpunkt", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.bezeichnung_snapshot" },
                    new AnalyseKiFeld { Name = "kategorie", Beschreibung = "Produktkategorie zum Belegzeitpunkt", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.kategorie_snapshot" },
                    new AnalyseKiFeld { Name = "menge", Beschreibung = "Effektive Menge (storniert = negativ)", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.effektiv_menge" },
                    new AnalyseKiFeld { Name = "netto", Beschreibung = "Effektiver Netto-Umsatz EUR", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.effektiv_netto" },
                    new AnalyseKiFeld { Name = "brutto", Beschreibung = "Effektiver Brutto-Umsatz EUR", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.effektiv_brutto" },
                    new AnalyseKiFeld { Name = "marge", Beschreibung = "Effektive Marge EUR", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.effektiv_marge" },
                    new AnalyseKiFeld { Name = "ust_prozent", Beschreibung = "Umsatzsteuersatz in Prozent", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.ust_prozent" },
                },
            },
            // ---------------------------------------------------------------
            new AnalyseKiAnsicht
            {
                Name = "produkte",
                Beschreibung = "Produkt-/Artikelstammdaten (Handelsware und Dienstleistungen). Neueste Produkte = nach 'erstellt' absteigend sortieren.",
                Rechte = AnalyseKiRechteBereich.Produkte,
                SqlTabelle = "dbo.Produkte",
                Felder = new[]
                {
                    new AnalyseKiFeld { Name = "id", Beschreibung = "Produkt-ID (fuer produkt:ID-Links)", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.id" },
                    new AnalyseKiFeld { Name = "artikel_nr", Beschreibung = "Artikelnummer", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.ArtikelNr" },
                    new AnalyseKiFeld { Name = "bezeichnung", Beschreibung = "Produktbezeichnung", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.Bezeichnung" },
                    new AnalyseKiFeld { Name = "erstellt", Beschreibung = "Anlagedatum", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.Erstelldatum" },
                    new AnalyseKiFeld { Name = "geaendert", Beschreibung = "Datum der letzten Aenderung", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.Aenderungsdatum" },
                },
            },
            // ---------------------------------------------------------------
            new AnalyseKiAnsicht
            {
                Name = "zahlungen",
                Beschreibung = "Erfasste Zahlungseingaenge zu Belegen. Ein Beleg kann mehrere Zahlungen haben; "
                             + "'Rechnungskorrektur' als zahlungsart ist eine Verrechnung, kein Geldeingang.",
                Rechte = AnalyseKiRechteBereich.Buchhaltung,
                SqlTabelle = "dbo.eingangbuch_Zahlungseingaenge",
                Felder = new[]
                {
                    new AnalyseKiFeld { Name = "id", Beschreibung = "Zahlungs-ID", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.id" },
                    new AnalyseKiFeld { Name = "beleg_id", Beschreibung = "Beleg-ID (fuer beleg:ID-Links)", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.dokument_id" },
                    new AnalyseKiFeld { Name = "datum", Beschreibung = "Zahlungsdatum", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.zahlungsdatum" },
                    new AnalyseKiFeld { Name = "betrag", Beschreibung = "Betrag EUR", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.betrag" },
                    new AnalyseKiFeld { Name = "zahlungsart", Beschreibung = "Zahlungsart (z. B. Ueberweisung, PayPal, Rechnungskorrektur)", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.zahlungsart" },
                    new AnalyseKiFeld { Name = "bemerkung", Beschreibung = "Freitext", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.bemerkung" },
                    new AnalyseKiFeld { Name = "erfasst_am", Beschreibung = "Erfassungszeitpunkt", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.erstelltAm" },
                },
            },
            // ---------------------------------------------------------------
            new AnalyseKiAnsicht
            {
                Name = "mahnungen",
                Beschreibung = "Erzeugte Mahnungen mit Stufe, Gebuehr und offenem Betrag. Eine noch nicht erledigte Mahnung hat status='Offen'.",
                Rechte = AnalyseKiRechteBereich.Buchhaltung,
                SqlTabelle = "dbo.mahnungen",
                Felder = new[]
                {
                    new AnalyseKiFeld { Name = "id", Beschreibung = "Mahnungs-ID", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.id" },
                    new AnalyseKiFeld { Name = "beleg_id", Beschreibung = "Gemahnter Beleg (fuer beleg:ID-Links)", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.beleg_id" },
                    new AnalyseKiFeld { Name = "kunde_id", Beschreibung = "Kunden-ID (fuer kunde:ID-Links)", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.kunden_id" },
                    new AnalyseKiFeld { Name = "kunde_name", Beschreibung = "Kundenname", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.kunden_name" },
                    new AnalyseKiFeld { Name = "rechnungs_nr", Beschreibung = "Nummer der gemahnten Rechnung", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.rechnungs_nr" },
                    new AnalyseKiFeld { Name = "rechnungsdatum", Beschreibung = "Datum der gemahnten Rechnung", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.rechnungsdatum" },
                    new AnalyseKiFeld { Name = "faelligkeit", Beschreibung = "Faelligkeitsdatum", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.faelligkeitsdatum" },
                    new AnalyseKiFeld { Name = "datum", Beschreibung = "Mahndatum", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.mahn_datum" },
                    new AnalyseKiFeld { Name = "stufe", Beschreibung = "Mahnstufe (1, 2, 3 ...)", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.mahn_stufe" },
                    new AnalyseKiFeld { Name = "offener_betrag", Beschreibung = "Offener Betrag EUR", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.offener_betrag" },
                    new AnalyseKiFeld { Name = "gebuehr", Beschreibung = "Mahngebuehr EUR", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.mahn_gebuehr" },
                    new AnalyseKiFeld { Name = "status", Beschreibung = "Status der Mahnung", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.status", ErlaubteWerte = new[] { "Offen", "Erledigt" } },
                    new AnalyseKiFeld { Name = "versand_datum", Beschreibung = "Versanddatum", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.versand_datum" },
                },
            },
            // ---------------------------------------------------------------
            new AnalyseKiAnsicht
            {
                Name = "lagerbestaende",
                Beschreibung = "Bestand je Produkt und Lagerort. Unter Meldebestand = bestand <= meldebestand und meldebestand > 0. "
                             + "Verfuegbar = bestand minus reserviert.",
                Rechte = AnalyseKiRechteBereich.Lager,
                SqlTabelle = "dbo.lagerbestaende",
                Felder = new[]
                {
                    new AnalyseKiFeld { Name = "id", Beschreibung = "Bestands-ID", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.id" },
                    new AnalyseKiFeld { Name = "produkt_id", Beschreibung = "Produkt-ID (fuer produkt:ID-Links)", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.produkt_id" },
                    new AnalyseKiFeld { Name = "lagerort_id", Beschreibung = "Lagerort-ID (siehe Ansicht lagerorte)", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.lagerort_id" },
                    new AnalyseKiFeld { Name = "bestand", Beschreibung = "Bestandsmenge", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.bestand_menge" },
                    new AnalyseKiFeld { Name = "reserviert", Beschreibung = "Reservierte Menge", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.reserviert_menge" },
                    new AnalyseKiFeld { Name = "bestellt", Beschreibung = "Bestellte, noch nicht gelieferte Menge", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.bestellt_menge" },
                    new AnalyseKiFeld { Name = "mindestbestand", Beschreibung = "Mindestbestand", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.mindestbestand" },
                    new AnalyseKiFeld { Name = "meldebestand", Beschreibung = "Meldebestand - darunter sollte nachbestellt werden", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.meldebestand" },
                    new AnalyseKiFeld { Name = "maximalbestand", Beschreibung = "Maximalbestand", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.maximalbestand" },
                    new AnalyseKiFeld { Name = "aktualisiert", Beschreibung = "Letzte Bestandsaenderung", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.letztes_update" },
                },
            },
            // ---------------------------------------------------------------
            new AnalyseKiAnsicht
            {
                Name = "lagerorte",
                Beschreibung = "Lagerorte und Lagerplaetze der Firma.",
                Rechte = AnalyseKiRechteBereich.Lager,
                SqlTabelle = "dbo.lagerorte",
                Felder = new[]
                {
                    new AnalyseKiFeld { Name = "id", Beschreibung = "Lagerort-ID", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.id" },
                    new AnalyseKiFeld { Name = "name", Beschreibung = "Bezeichnung", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.name" },
                    new AnalyseKiFeld { Name = "kurzcode", Beschreibung = "Kurzcode", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.kurzcode" },
                    new AnalyseKiFeld { Name = "bereich", Beschreibung = "Bereich", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.bereich" },
                    new AnalyseKiFeld { Name = "regal", Beschreibung = "Regal", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.regal" },
                    new AnalyseKiFeld { Name = "platz", Beschreibung = "Platz", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.platz" },
                    new AnalyseKiFeld { Name = "aktiv", Beschreibung = "Aktiv ja/nein", Typ = AnalyseKiFeldTyp.JaNein, SqlAusdruck = "ISNULL(t.aktiv, 0)" },
                },
            },
            // ---------------------------------------------------------------
            new AnalyseKiAnsicht
            {
                Name = "sendungen",
                Beschreibung = "Sendungen mit Status, Empfaenger und Kosten. Der Status ist in der Datenbank eine Zahl und wird "
                             + "hier bereits als Klartext geliefert - filtere auf den Klartext.",
                Rechte = AnalyseKiRechteBereich.Versand,
                SqlTabelle = "dbo.shipments",
                Felder = new[]
                {
                    new AnalyseKiFeld { Name = "id", Beschreibung = "Sendungs-ID", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.id" },
                    new AnalyseKiFeld { Name = "nr", Beschreibung = "Sendungsnummer", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.shipment_nr" },
                    new AnalyseKiFeld { Name = "status", Beschreibung = "Sendungsstatus im Klartext", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = SendungStatusSql, ErlaubteWerte = new[] { "Entwurf", "Offen", "In Bearbeitung", "Gepackt", "Label erstellt", "Versendet", "In Zustellung", "Zugestellt", "Zustellproblem", "Retour", "Storniert" } },
                    new AnalyseKiFeld { Name = "empfaenger", Beschreibung = "Empfaengername", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.empfaenger_name" },
                    new AnalyseKiFeld { Name = "plz", Beschreibung = "Empfaenger-PLZ", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.empfaenger_plz" },
                    new AnalyseKiFeld { Name = "ort", Beschreibung = "Empfaenger-Ort", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.empfaenger_ort" },
                    new AnalyseKiFeld { Name = "beleg_nr", Beschreibung = "Referenzierte Belegnummer", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.referenz_dokument_nr" },
                    new AnalyseKiFeld { Name = "erstellt", Beschreibung = "Anlagedatum", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.erstellt_am" },
                    new AnalyseKiFeld { Name = "versendet", Beschreibung = "Versanddatum (leer = noch nicht versendet)", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.versendet_am" },
                    new AnalyseKiFeld { Name = "gewicht_kg", Beschreibung = "Gesamtgewicht in kg", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.gesamtgewicht_kg" },
                    new AnalyseKiFeld { Name = "kosten", Beschreibung = "Tatsaechliche Versandkosten EUR", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.versandkosten_ist" },
                    new AnalyseKiFeld { Name = "express", Beschreibung = "Expressversand ja/nein", Typ = AnalyseKiFeldTyp.JaNein, SqlAusdruck = "ISNULL(t.ist_express, 0)" },
                },
            },
            // ---------------------------------------------------------------
            new AnalyseKiAnsicht
            {
                Name = "einkauf_bestellungen",
                Beschreibung = "Bestellungen bei Lieferanten. Der Status ist in der Datenbank eine Zahl und wird hier als Klartext "
                             + "geliefert. Offene Bestellung = status in ('Bestellt','Angefragt','Teilweise geliefert').",
                Rechte = AnalyseKiRechteBereich.Einkauf,
                SqlTabelle = "dbo.EinkaufBestellungen",
                Felder = new[]
                {
                    new AnalyseKiFeld { Name = "id", Beschreibung = "Bestell-ID", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.Id" },
                    new AnalyseKiFeld { Name = "bestell_nr", Beschreibung = "Bestellnummer", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.BestellNr" },
                    new AnalyseKiFeld { Name = "lieferant_id", Beschreibung = "Lieferanten-ID", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.LieferantId" },
                    new AnalyseKiFeld { Name = "lieferant", Beschreibung = "Lieferantenname", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.LieferantName" },
                    new AnalyseKiFeld { Name = "status", Beschreibung = "Bestellstatus im Klartext", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = BestellStatusSql, ErlaubteWerte = new[] { "Entwurf", "Angefragt", "Bestellt", "Teilweise geliefert", "Geliefert", "Zugestellt", "Gesendet", "Abgeschlossen", "Storniert" } },
                    new AnalyseKiFeld { Name = "datum", Beschreibung = "Bestelldatum", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.Bestelldatum" },
                    new AnalyseKiFeld { Name = "wunschtermin", Beschreibung = "Gewuenschtes Lieferdatum", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.GewuenschtesLieferdatum" },
                    new AnalyseKiFeld { Name = "lieferdatum", Beschreibung = "Tatsaechliches Lieferdatum", Typ = AnalyseKiFeldTyp.Datum, SqlAusdruck = "t.LieferdatumIst" },
                    new AnalyseKiFeld { Name = "netto", Beschreibung = "Nettosumme EUR", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.NettoSumme" },
                    new AnalyseKiFeld { Name = "brutto", Beschreibung = "Bruttosumme EUR", Typ = AnalyseKiFeldTyp.Zahl, SqlAusdruck = "t.BruttoSumme" },
                    new AnalyseKiFeld { Name = "rechnungs_nr", Beschreibung = "Lieferanten-Rechnungsnummer", Typ = AnalyseKiFeldTyp.Text, SqlAusdruck = "t.RechnungsNr" },
                    new AnalyseKiFeld { Name = "bezahlt", Beschreibung = "Bezahlt ja/nein", Typ = AnalyseKiFeldTyp.JaNein, SqlAusdruck = "ISNULL(t.Bezahlt, 0)" },
                },
            },
        },
        NichtVorhanden = new[]
        {
            new AnalyseKiFehlendeDomaene { Domaene = "CRM/Leads/Opportunities/Pipeline", Alternative = "Offene Angebote (Ansicht 'belege' mit typ=Angebot) sind das naechstliegende Konzept." },
            new AnalyseKiFehlendeDomaene { Domaene = "Verträge/Vertragslaufzeiten", Alternative = "Kein Vertragsmodul; am naechsten kommen Abschlagsplaene auf Belegen." },
            new AnalyseKiFehlendeDomaene { Domaene = "Helpdesk-/Support-Tickets", Alternative = "Reparatur-/Serviceauftraege (Maschinenverwaltung) uebernehmen diese Rolle - Anbindung folgt in Phase 2c." },
            new AnalyseKiFehlendeDomaene { Domaene = "Generische Aufgaben/To-dos und Projektmanagement", Alternative = "Nur Kalender-Termine und LV-Bauprojekte existieren - LV-Anbindung folgt in Phase 2c." },
            new AnalyseKiFehlendeDomaene { Domaene = "Belegpositionen als eigene Ansicht (Artikel auf einem bestimmten Beleg)", Alternative = "Positionen liegen als JSON im Beleg und sind nicht frei filterbar. Fuer Umsatz je Artikel die Ansicht 'umsatz_fakten' nutzen; fuer die Positionen EINES Belegs das Werkzeug belege_suchen bzw. den Beleg oeffnen." },
            new AnalyseKiFehlendeDomaene { Domaene = "Lieferanten-Stammdaten als Ansicht", Alternative = "Ueber 'einkauf_bestellungen' sind Lieferantenname und -Id abfragbar; die Stammdaten selbst liegen im Einkaufsmodul." },
        },
    };
}
