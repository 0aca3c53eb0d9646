-- Tabellen, die die Sql*-Klassen lesen und schreiben und fuer die es kein Modell mit diesem
-- Tabellennamen gibt (EnsureSchemaAsync legt die Tabellen mit Modell an und laeuft vor diesem
-- Skript). Spalten und Typen folgen dem SQL und den Parametern der Klassen; dazu die Spalten, die
-- die Klassen in Tabellen mit Modell lesen und die das Modell nicht fuehrt, die Sicht
-- EmailReceivedCurrent, die eindeutigen Schluessel, auf deren Verletzung (2601/2627) das SQL
-- antwortet, und die Trigger, die die EUeR-Festschreibung nur einfuegen lassen.
-- SqlAuftragsabschlussRepository: Abschluss eines Auftrags mit Arbeitszeiten, Material und
-- Operationen (Schluessel: Firma und Anfrage)
IF OBJECT_ID(N'dbo.auftragsabschluesse', N'U') IS NULL
    CREATE TABLE dbo.[auftragsabschluesse] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [reparatur_id] INT NULL,
        [generation] INT NULL,
        [status] INT NULL,
        [abrechnungsstatus] INT NULL,
        [versandstatus] INT NULL,
        [arbeitsbericht_id] INT NULL,
        [laufkarte_id] INT NULL,
        [freigegeben_am_utc] DATETIME2 NULL,
        [freigegeben_von_mitarbeiter_id] INT NULL,
        [arbeitsminuten] INT NULL,
        [arbeitskosten] DECIMAL(18,2) NULL,
        [materialkosten] DECIMAL(18,2) NULL,
        [materialkosten_vollstaendig] BIT NULL,
        [geaendert_am_utc] DATETIME2 NULL,
        [auftragsnummer] NVARCHAR(MAX) NULL,
        [auftragsart] NVARCHAR(MAX) NULL,
        [kunde_name] NVARCHAR(MAX) NULL,
        [objekt_name] NVARCHAR(MAX) NULL,
        [mangelbericht_nummer] NVARCHAR(MAX) NULL,
        [mangelbericht_snapshot_json] NVARCHAR(MAX) NULL,
        [laufkarten_nummer] NVARCHAR(MAX) NULL,
        [durchgefuehrte_arbeiten] NVARCHAR(MAX) NULL,
        [freigegeben_von_name] NVARCHAR(MAX) NULL,
        [quellen_hash] NVARCHAR(MAX) NULL);
GO
IF OBJECT_ID(N'dbo.auftragsabschluss_arbeitszeiten', N'U') IS NULL
    CREATE TABLE dbo.[auftragsabschluss_arbeitszeiten] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [auftragsabschluss_id] INT NULL,
        [quell_arbeitszeit_id] INT NULL,
        [quelltyp] NVARCHAR(MAX) NULL,
        [mitarbeiter_id] INT NULL,
        [mitarbeiter_name] NVARCHAR(MAX) NULL,
        [taetigkeit] NVARCHAR(MAX) NULL,
        [start_utc] DATETIME2 NULL,
        [ende_utc] DATETIME2 NULL,
        [dauer_minuten] INT NULL,
        [dauer_stunden] DECIMAL(18,2) NULL,
        [abrechenbar] BIT NULL,
        [kostensatz_stunde] DECIMAL(18,2) NULL,
        [verrechnungssatz_stunde] DECIMAL(18,2) NULL,
        [arbeitskosten] DECIMAL(18,2) NULL);
GO
IF OBJECT_ID(N'dbo.auftragsabschluss_materialien', N'U') IS NULL
    CREATE TABLE dbo.[auftragsabschluss_materialien] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [auftragsabschluss_id] INT NULL,
        [quell_material_id] INT NULL,
        [produkt_id] INT NULL,
        [artikelnummer] NVARCHAR(MAX) NULL,
        [bezeichnung] NVARCHAR(MAX) NULL,
        [menge] DECIMAL(18,2) NULL,
        [einheit] NVARCHAR(MAX) NULL,
        [abrechenbar] BIT NULL,
        [ek_preis] DECIMAL(18,2) NULL,
        [vk_preis] DECIMAL(18,2) NULL);
GO
IF OBJECT_ID(N'dbo.auftragsabschluss_operationen', N'U') IS NULL
    CREATE TABLE dbo.[auftragsabschluss_operationen] (
        [firma_id] INT NOT NULL,
        [request_id] UNIQUEIDENTIFIER NOT NULL,
        [payload_hash] NVARCHAR(MAX) NOT NULL,
        [operation_typ] INT NOT NULL,
        [auftragsabschluss_id] INT NOT NULL,
        [mitarbeiter_id] INT NULL,
        [bearbeiter_name] NVARCHAR(MAX) NULL,
        [status_wert] INT NULL,
        PRIMARY KEY ([firma_id], [request_id]));
GO
-- SqlBelegGestaltungRepository
IF OBJECT_ID(N'dbo.beleg_gestaltung', N'U') IS NULL
    CREATE TABLE dbo.[beleg_gestaltung] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [bereich] NVARCHAR(MAX) NULL,
        [daten_json] NVARCHAR(MAX) NULL,
        [version] INT NULL,
        [geaendert_am] DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
        [geaendert_von] NVARCHAR(MAX) NULL,
        [user_id] UNIQUEIDENTIFIER NULL);
GO
-- SqlChatRepository: Anhang je Nachricht
IF OBJECT_ID(N'dbo.chat_anhaenge', N'U') IS NULL
    CREATE TABLE dbo.[chat_anhaenge] (
        [nachricht_id] BIGINT NOT NULL PRIMARY KEY,
        [firma_id] BIGINT NULL,
        [daten] VARBINARY(MAX) NULL);
GO
-- SqlDatevExportJournalRepository und SqlDatevUebertragungRepository
IF OBJECT_ID(N'dbo.datev_export_beleg', N'U') IS NULL
    CREATE TABLE dbo.[datev_export_beleg] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [stapel_id] INT NULL,
        [firma_id] INT NULL,
        [beleg_id] INT NULL,
        [fingerabdruck] NVARCHAR(MAX) NULL,
        [belegfeld1] NVARCHAR(MAX) NULL,
        [brutto] DECIMAL(18,2) NULL,
        [zeilen] INT NULL);
GO
IF OBJECT_ID(N'dbo.datev_export_ruecknahme', N'U') IS NULL
    CREATE TABLE dbo.[datev_export_ruecknahme] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [stapel_id] INT NULL,
        [firma_id] INT NULL,
        [grund] NVARCHAR(MAX) NULL,
        [erstellt_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
        [erstellt_von_name] NVARCHAR(MAX) NULL,
        [erstellt_von] UNIQUEIDENTIFIER NULL);
GO
IF OBJECT_ID(N'dbo.datev_export_stapel', N'U') IS NULL
    CREATE TABLE dbo.[datev_export_stapel] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [zeitraum_von] DATETIME2 NULL,
        [zeitraum_bis] DATETIME2 NULL,
        [sachkontenrahmen] NVARCHAR(MAX) NULL,
        [berater_nr] NVARCHAR(MAX) NULL,
        [mandant_nr] NVARCHAR(MAX) NULL,
        [belege_anzahl] INT NULL,
        [zeilen_anzahl] INT NULL,
        [umsatz_summe] DECIMAL(18,2) NULL,
        [dateiname] NVARCHAR(MAX) NULL,
        [datei_sha256] NVARCHAR(MAX) NULL,
        [datei_bytes] INT NULL,
        [festschreibung] BIT NULL,
        [datei_encoding] NVARCHAR(MAX) NULL,
        [erstellt_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
        [erstellt_von_name] NVARCHAR(MAX) NULL,
        [anfrage_id] UNIQUEIDENTIFIER NULL,
        [wj_beginn] DATE NULL,
        [sachkontenlaenge] INT NULL,
        [datei_inhalt] VARBINARY(MAX) NULL,
        [regel_version] INT NULL,
        [erstellt_von] UNIQUEIDENTIFIER NULL);
GO
IF OBJECT_ID(N'dbo.datev_uebertragung', N'U') IS NULL
    CREATE TABLE dbo.[datev_uebertragung] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [stapel_id] INT NULL,
        [anfrage_id] UNIQUEIDENTIFIER NULL,
        [art] NVARCHAR(MAX) NULL,
        [grund] NVARCHAR(MAX) NULL,
        [datenbestand] NVARCHAR(MAX) NULL,
        [umgebung] NVARCHAR(MAX) NULL,
        [belegbilder_anzahl] INT NULL,
        [erstellt_von] UNIQUEIDENTIFIER NULL,
        [erstellt_von_name] NVARCHAR(MAX) NULL,
        [erstellt_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME());
GO
IF OBJECT_ID(N'dbo.datev_uebertragung_ereignis', N'U') IS NULL
    CREATE TABLE dbo.[datev_uebertragung_ereignis] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [versuch_id] INT NULL,
        [firma_id] INT NULL,
        [art] NVARCHAR(MAX) NULL,
        [ergebnis] NVARCHAR(MAX) NULL,
        [beleg_id] INT NULL,
        [dokument_guid] UNIQUEIDENTIFIER NULL,
        [job_id] NVARCHAR(MAX) NULL,
        [job_adresse] NVARCHAR(MAX) NULL,
        [http_status] INT NULL,
        [fehler_code] NVARCHAR(MAX) NULL,
        [hilfe_adresse] NVARCHAR(MAX) NULL,
        [detail] NVARCHAR(MAX) NULL,
        [erstellt_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME());
GO
-- SqlDokumentZahlungsAtomik: Anlage-Operation je Firma, Operation und Benutzer
IF OBJECT_ID(N'dbo.dokument_anlage_operationen', N'U') IS NULL
    CREATE TABLE dbo.[dokument_anlage_operationen] (
        [firma_id] INT NOT NULL,
        [operation_id] UNIQUEIDENTIFIER NOT NULL,
        [user_id] UNIQUEIDENTIFIER NOT NULL,
        [dokument_id] INT NOT NULL,
        [payload_hash] NVARCHAR(MAX) NOT NULL,
        PRIMARY KEY ([firma_id], [operation_id], [user_id]));
GO
-- SqlEmailMassenversandRepository: die Adresse ist Teil des eindeutigen Schluessels (unten)
IF OBJECT_ID(N'dbo.email_abmeldung', N'U') IS NULL
    CREATE TABLE dbo.[email_abmeldung] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [adresse] NVARCHAR(320) NULL,
        [kunde_id] INT NULL,
        [grund] NVARCHAR(MAX) NULL,
        [erstellt_am] DATETIME2 NULL,
        [erstellt_von] NVARCHAR(MAX) NULL,
        [user_id] UNIQUEIDENTIFIER NULL);
GO
IF OBJECT_ID(N'dbo.email_aussendung', N'U') IS NULL
    CREATE TABLE dbo.[email_aussendung] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [name] NVARCHAR(MAX) NULL,
        [status] NVARCHAR(MAX) NULL,
        [betreff] NVARCHAR(MAX) NULL,
        [html] NVARCHAR(MAX) NULL,
        [anlagen_json] NVARCHAR(MAX) NULL,
        [einstellungen_json] NVARCHAR(MAX) NULL,
        [empfaenger_json] NVARCHAR(MAX) NULL,
        [anzahl_empfaenger] INT NULL,
        [anzahl_gesendet] INT NULL,
        [anzahl_fehler] INT NULL,
        [anzahl_unklar] INT NULL,
        [anzahl_ausgeschlossen] INT NULL,
        [anzahl_offen] INT NULL,
        [version] INT NULL,
        [erstellt_am] DATETIME2 NULL,
        [erstellt_von] NVARCHAR(MAX) NULL,
        [user_id] UNIQUEIDENTIFIER NULL,
        [geaendert_am] DATETIME2 NULL,
        [gestartet_am] DATETIME2 NULL,
        [beendet_am] DATETIME2 NULL,
        [laeuft_bei] NVARCHAR(MAX) NULL,
        [lebenszeichen_am] DATETIME2 NULL);
GO
IF OBJECT_ID(N'dbo.email_aussendung_empfaenger', N'U') IS NULL
    CREATE TABLE dbo.[email_aussendung_empfaenger] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [aussendung_id] BIGINT NULL,
        [firma_id] INT NULL,
        [kunde_id] INT NULL,
        [name] NVARCHAR(MAX) NULL,
        [adresse] NVARCHAR(MAX) NULL,
        [adress_quelle] NVARCHAR(MAX) NULL,
        [status] NVARCHAR(MAX) NULL,
        [grund] NVARCHAR(MAX) NULL,
        [fehler_text] NVARCHAR(MAX) NULL,
        [persoenlich] NVARCHAR(MAX) NULL,
        [reihenfolge] INT NULL,
        [versuche] INT NULL,
        [gesendet_am] DATETIME2 NULL,
        [send_log_id] INT NULL,
        [message_id] NVARCHAR(MAX) NULL,
        [geaendert_am] DATETIME2 NULL);
GO
-- SqlForderungsanalyseRepository
IF OBJECT_ID(N'dbo.forderung_vermerke', N'U') IS NULL
    CREATE TABLE dbo.[forderung_vermerke] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [rechnung_id] INT NULL,
        [kunde_id] INT NULL,
        [art] NVARCHAR(MAX) NULL,
        [unterart] NVARCHAR(MAX) NULL,
        [status] NVARCHAR(MAX) NULL,
        [betrag] DECIMAL(18,2) NULL,
        [datum] DATETIME2 NULL,
        [zustaendig_user_id] UNIQUEIDENTIFIER NULL,
        [zustaendig_name] NVARCHAR(MAX) NULL,
        [text] NVARCHAR(MAX) NULL,
        [quelle_art] NVARCHAR(MAX) NULL,
        [quelle_id] NVARCHAR(MAX) NULL,
        [quelle_datum] DATETIME2 NULL,
        [quelle_seite] INT NULL,
        [quelle_auszug] NVARCHAR(MAX) NULL,
        [herkunft] NVARCHAR(MAX) NULL,
        [sitzung_id] BIGINT NULL,
        [angelegt_von] NVARCHAR(MAX) NULL,
        [user_id] UNIQUEIDENTIFIER NULL,
        [angelegt_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
        [geaendert_von] NVARCHAR(MAX) NULL,
        [geaendert_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
        [version] INT NULL);
GO
IF OBJECT_ID(N'dbo.forderungsanalyse_extrakte', N'U') IS NULL
    CREATE TABLE dbo.[forderungsanalyse_extrakte] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [sha256] NVARCHAR(MAX) NULL,
        [extraktor_version] INT NULL,
        [seiten] INT NULL,
        [gelesene_seiten] INT NULL,
        [textschicht] BIT NULL,
        [ocr] BIT NULL,
        [felder_json] NVARCHAR(MAX) NULL,
        [text] NVARCHAR(MAX) NULL,
        [erzeugt_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME());
GO
IF OBJECT_ID(N'dbo.forderungsanalyse_faelle', N'U') IS NULL
    CREATE TABLE dbo.[forderungsanalyse_faelle] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [sitzung_id] BIGINT NULL,
        [rechnung_id] INT NULL,
        [rechnung_nr] NVARCHAR(MAX) NULL,
        [kunde_id] INT NULL,
        [kunde_name] NVARCHAR(MAX) NULL,
        [waehrung] NVARCHAR(MAX) NULL,
        [bearbeitungsstand] NVARCHAR(MAX) NULL,
        [grund] NVARCHAR(MAX) NULL,
        [offen] DECIMAL(18,2) NULL,
        [offen_liste] DECIMAL(18,2) NULL,
        [faellig] DATETIME2 NULL,
        [tage_ueberfaellig] INT NULL,
        [einteilung] NVARCHAR(MAX) NULL,
        [naechste_aktion] NVARCHAR(MAX) NULL,
        [stufe] INT NULL,
        [fallgruppe] NVARCHAR(MAX) NULL,
        [prioritaet] INT NULL,
        [quellenstand] NVARCHAR(MAX) NULL,
        [veraltet] BIT NULL,
        [eingaben_hash] NVARCHAR(MAX) NULL,
        [ausgewertet_am] DATETIME2 NULL,
        [beleg_geprueft_am] DATETIME2 NULL,
        [daten_json] NVARCHAR(MAX) NULL,
        [version] INT NULL,
        [angelegt_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
        [geaendert_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME());
GO
IF OBJECT_ID(N'dbo.forderungsanalyse_sitzungen', N'U') IS NULL
    CREATE TABLE dbo.[forderungsanalyse_sitzungen] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [schluessel] UNIQUEIDENTIFIER NULL,
        [titel] NVARCHAR(MAX) NULL,
        [auswahlart] NVARCHAR(MAX) NULL,
        [auswahl_json] NVARCHAR(MAX) NULL,
        [stichtag] DATETIME2 NULL,
        [status] NVARCHAR(MAX) NULL,
        [erwartet] INT NULL,
        [ocr_erlaubt] BIT NULL,
        [zusammenfassung_json] NVARCHAR(MAX) NULL,
        [daten_stand] DATETIME2 NULL,
        [lease_bis] DATETIME2 NULL,
        [lease_von] NVARCHAR(MAX) NULL,
        [angelegt_von] NVARCHAR(MAX) NULL,
        [user_id] UNIQUEIDENTIFIER NULL,
        [angelegt_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
        [geaendert_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
        [geaendert_von] NVARCHAR(MAX) NULL,
        [version] INT NULL);
GO
-- SqlKontenplanRepository
IF OBJECT_ID(N'dbo.kontenplan_personenkonten', N'U') IS NULL
    CREATE TABLE dbo.[kontenplan_personenkonten] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [art] NVARCHAR(MAX) NOT NULL,
        [nummer] BIGINT NOT NULL,
        [kunde_id] INT NULL,
        [lieferant_id] INT NULL);
GO
-- SqlLagerFotoRepository: Bilddaten je Regalfoto
IF OBJECT_ID(N'dbo.lager_foto_dateien', N'U') IS NULL
    CREATE TABLE dbo.[lager_foto_dateien] (
        [lager_foto_id] INT NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [bild] VARBINARY(MAX) NULL,
        [vorschau] VARBINARY(MAX) NULL,
        [groesse_bytes] INT NULL);
GO
-- SqlArchiveNotesRepository
IF OBJECT_ID(N'dbo.ArchiveNotes', N'U') IS NULL
    CREATE TABLE dbo.[ArchiveNotes] (
        [id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [UserId] UNIQUEIDENTIFIER NULL,
        [DocumentId] UNIQUEIDENTIFIER NULL,
        [Title] NVARCHAR(MAX) NULL,
        [Text] NVARCHAR(MAX) NULL,
        [Author] NVARCHAR(MAX) NULL,
        [IsPinned] BIT NULL,
        [CreatedAt] DATETIME2 NULL,
        [UpdatedAt] DATETIME2 NULL);
GO
-- SqlRechnungeingangsBuchRepository: Spalten von AusgabenKategorie, die der Builder schreibt
IF OBJECT_ID(N'dbo.AusgabenKategorien', N'U') IS NULL
    CREATE TABLE dbo.[AusgabenKategorien] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [userId] UNIQUEIDENTIFIER NULL,
        [nummer] NVARCHAR(MAX) NULL,
        [kapitel] NVARCHAR(MAX) NULL,
        [kategorieName] NVARCHAR(MAX) NULL,
        [wirtschaftsgut] BIT NULL,
        [eurIndex] INT NULL,
        [nutzungsdauerJahr] INT NULL,
        [beschreibung] NVARCHAR(MAX) NULL);
GO
-- E2aSqlServerBackfillSpeicher
IF OBJECT_ID(N'dbo.E2aBackfillRun', N'U') IS NULL
    CREATE TABLE dbo.[E2aBackfillRun] (
        [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [FirmaId] INT NOT NULL,
        [BackfillVersion] INT NOT NULL,
        [SeedVersion] INT NOT NULL,
        [NamespaceId] NVARCHAR(64) NULL,
        [SeedAnker] UNIQUEIDENTIFIER NOT NULL,
        [Status] NVARCHAR(40) NOT NULL,
        [AbgeschlossenAm] DATETIME2 NULL,
        [DokumenteGesamt] INT NOT NULL DEFAULT 0,
        [DokumenteErfolgreich] INT NOT NULL DEFAULT 0,
        [DokumenteUebersprungen] INT NOT NULL DEFAULT 0,
        [PositionenErgaenzt] INT NOT NULL DEFAULT 0,
        [LetzterFehler] NVARCHAR(MAX) NULL);
GO
IF OBJECT_ID(N'dbo.E2aBackfillItem', N'U') IS NULL
    CREATE TABLE dbo.[E2aBackfillItem] (
        [RunId] INT NOT NULL,
        [DokumentId] INT NOT NULL,
        [AlterFingerprint] NVARCHAR(64) NULL,
        [NeuerFingerprint] NVARCHAR(64) NULL,
        [AlterRowVer] NVARCHAR(32) NULL,
        [NeuerRowVer] NVARCHAR(32) NULL,
        [AnzahlErgaenzterPositionen] INT NOT NULL,
        [Status] NVARCHAR(40) NOT NULL,
        [Sperrgrund] NVARCHAR(400) NULL,
        [Fehler] NVARCHAR(MAX) NULL);
GO
IF OBJECT_ID(N'dbo.E2aPositionsSicherung', N'U') IS NULL
    CREATE TABLE dbo.[E2aPositionsSicherung] (
        [RunId] INT NOT NULL,
        [DokumentId] INT NOT NULL,
        [PositionenJsonVorher] NVARCHAR(MAX) NULL,
        [RowVerVorher] NVARCHAR(32) NULL);
GO
-- SqlMaschinenverwaltungRepository: Ersatzteile einer Reparatur mit den Spalten von
-- ReparaturErsatzteilPosition, die InsertEntityAsync schreibt
IF OBJECT_ID(N'dbo.MV_ReparaturErsatzteile', N'U') IS NULL
    CREATE TABLE dbo.[MV_ReparaturErsatzteile] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [reparatur_id] INT NULL,
        [ersatzteil_id] INT NULL,
        [artikelnummer] NVARCHAR(MAX) NULL,
        [bezeichnung] NVARCHAR(MAX) NULL,
        [menge] DECIMAL(18,2) NULL,
        [lager_reduziert] BIT NULL,
        [notiz] NVARCHAR(MAX) NULL,
        [erstellt_am] DATETIME2 NULL,
        [geaendert_am] DATETIME2 NULL);
GO
-- SqlVersandRepository: Versand-, Skonto- und Rabattvorlagen
IF OBJECT_ID(N'dbo.ShippingPresets', N'U') IS NULL
    CREATE TABLE dbo.[ShippingPresets] (
        [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [Name] NVARCHAR(MAX) NULL,
        [Price] DECIMAL(18,2) NULL,
        [ShippingService] NVARCHAR(MAX) NULL,
        [IsDefault] BIT NULL,
        [Erstelldatum] DATETIME2 NULL,
        [Aenderungsdatum] DATETIME2 NULL);
GO
IF OBJECT_ID(N'dbo.SkontoPresets', N'U') IS NULL
    CREATE TABLE dbo.[SkontoPresets] (
        [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [Name] NVARCHAR(MAX) NULL,
        [Percent] DECIMAL(18,2) NULL,
        [Days] INT NULL,
        [IsDefault] BIT NULL,
        [Erstelldatum] DATETIME2 NULL,
        [Aenderungsdatum] DATETIME2 NULL);
GO
IF OBJECT_ID(N'dbo.RabattStaffeln', N'U') IS NULL
    CREATE TABLE dbo.[RabattStaffeln] (
        [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [Name] NVARCHAR(MAX) NULL,
        [Einheit] NVARCHAR(MAX) NULL,
        [StufenJson] NVARCHAR(MAX) NULL,
        [IstAktiv] BIT NULL,
        [Erstelldatum] DATETIME2 NULL,
        [Aenderungsdatum] DATETIME2 NULL);
GO
-- SqlSchnittstelleRepository: Zugaenge, freigegebene Datenbanken und Objekte, Protokoll und der
-- Stand des Dienstes (eine Zeile, id = 1)
IF OBJECT_ID(N'dbo.schnittstelle_zugaenge', N'U') IS NULL
    CREATE TABLE dbo.[schnittstelle_zugaenge] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] BIGINT NOT NULL,
        [name] NVARCHAR(MAX) NOT NULL,
        [schluessel_hash] NVARCHAR(MAX) NOT NULL,
        [schluessel_ende] NVARCHAR(MAX) NOT NULL,
        [aktiv] BIT NOT NULL,
        [gueltig_bis] DATETIME2 NULL,
        [erlaubte_adressen] NVARCHAR(MAX) NULL,
        [technischer_benutzer] UNIQUEIDENTIFIER NOT NULL,
        [einkaufspreise] BIT NOT NULL,
        [angelegt_von] UNIQUEIDENTIFIER NOT NULL,
        [angelegt_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
        [zuletzt_benutzt] DATETIME2 NULL);
GO
IF OBJECT_ID(N'dbo.schnittstelle_datenbanken', N'U') IS NULL
    CREATE TABLE dbo.[schnittstelle_datenbanken] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] BIGINT NOT NULL,
        [datenbank] NVARCHAR(MAX) NOT NULL,
        [name] NVARCHAR(MAX) NOT NULL,
        [beschreibbar] BIT NOT NULL,
        [gesperrt] BIT NOT NULL,
        [angelegt_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME());
GO
IF OBJECT_ID(N'dbo.schnittstelle_freigaben', N'U') IS NULL
    CREATE TABLE dbo.[schnittstelle_freigaben] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] BIGINT NOT NULL,
        [zugang_id] BIGINT NOT NULL,
        [quelle] NVARCHAR(MAX) NOT NULL,
        [objekt] NVARCHAR(MAX) NOT NULL,
        [art] NVARCHAR(MAX) NOT NULL,
        [schluessel_spalten] NVARCHAR(MAX) NULL,
        [spalten_lesen] NVARCHAR(MAX) NULL,
        [spalten_anlegen] NVARCHAR(MAX) NULL,
        [spalten_aendern] NVARCHAR(MAX) NULL);
GO
IF OBJECT_ID(N'dbo.schnittstelle_wiederholungen', N'U') IS NULL
    CREATE TABLE dbo.[schnittstelle_wiederholungen] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [zugang_id] BIGINT NOT NULL);
GO
IF OBJECT_ID(N'dbo.schnittstelle_protokoll', N'U') IS NULL
    CREATE TABLE dbo.[schnittstelle_protokoll] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [zugang_id] BIGINT NOT NULL,
        [zeit] DATETIME2 NOT NULL,
        [methode] NVARCHAR(10) NULL,
        [status] INT NOT NULL,
        [anzahl] INT NOT NULL);
GO
IF OBJECT_ID(N'dbo.schnittstelle_stand', N'U') IS NULL
    CREATE TABLE dbo.[schnittstelle_stand] (
        [id] INT NOT NULL PRIMARY KEY,
        [stand] BIGINT NOT NULL,
        [verwaltungsschluessel] NVARCHAR(MAX) NULL,
        [dienst_adresse] NVARCHAR(MAX) NULL,
        [dienst_fassung] NVARCHAR(MAX) NULL,
        [zertifikat_fingerabdruck] NVARCHAR(MAX) NULL,
        [lizenz_zustand] NVARCHAR(200) NULL,
        [update_zustand] NVARCHAR(200) NULL,
        [zuletzt_gemeldet] DATETIME2 NULL);
GO
-- SqlShopBestandAbgleichRepository: der MERGE-Schluessel ist die Firma, bei den Artikeln Firma,
-- Schatten und Produkt; ohne gesetzten Modus liest der Abgleich "aus"
IF OBJECT_ID(N'dbo.shop_bestand_abgleich', N'U') IS NULL
    CREATE TABLE dbo.[shop_bestand_abgleich] (
        [firma_id] INT NOT NULL PRIMARY KEY,
        [modus] NVARCHAR(20) NOT NULL DEFAULT N'aus',
        [journal_grenze] BIGINT NULL,
        [journal_grenze_schatten] BIGINT NULL,
        [letzte_runde_utc] DATETIME2 NULL,
        [letzter_fehler_utc] DATETIME2 NULL,
        [meldung] NVARCHAR(1000) NULL,
        [geaendert_von] NVARCHAR(200) NULL,
        [geaendert_am_utc] DATETIME2 NULL);
GO
IF OBJECT_ID(N'dbo.shop_bestand_abgleich_artikel', N'U') IS NULL
    CREATE TABLE dbo.[shop_bestand_abgleich_artikel] (
        [firma_id] INT NOT NULL,
        [schatten] BIT NOT NULL,
        [produkt_id] INT NOT NULL,
        [artikel_nr] NVARCHAR(100) NOT NULL,
        [shop_produkt_id] UNIQUEIDENTIFIER NULL,
        [stand_oo] INT NOT NULL,
        [stand_shop] INT NOT NULL,
        [abgestimmt] INT NOT NULL,
        [kanal_offen] INT NOT NULL,
        [offen_vorgang] NVARCHAR(80) NULL,
        [offen_delta] INT NULL,
        [offen_erwartet] INT NULL,
        [offen_seit_utc] DATETIME2 NULL,
        [meldung] NVARCHAR(500) NULL,
        [aktualisiert_utc] DATETIME2 NULL,
        PRIMARY KEY ([firma_id], [schatten], [produkt_id]));
GO
IF OBJECT_ID(N'dbo.shop_bestand_abgleich_rechnungen', N'U') IS NULL
    CREATE TABLE dbo.[shop_bestand_abgleich_rechnungen] (
        [firma_id] INT NOT NULL,
        [rechnung_nr] INT NOT NULL);
GO
-- SqlWerkstattRepository: die Werkstatt-Modelle tragen keinen Tabellennamen; Spalten aus den
-- Modellen und den Filtern und Sortierungen des SQL
IF OBJECT_ID(N'dbo.WS_Auftrag', N'U') IS NULL
    CREATE TABLE dbo.[WS_Auftrag] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [user_id] UNIQUEIDENTIFIER NULL,
        [erstellt_am] DATETIME2 NULL,
        [geaendert_am] DATETIME2 NULL,
        [angenommen_am] DATETIME2 NULL);
GO
IF OBJECT_ID(N'dbo.WS_Zeit', N'U') IS NULL
    CREATE TABLE dbo.[WS_Zeit] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [auftrag_id] INT NULL,
        [start_zeit] DATETIME2 NULL);
GO
IF OBJECT_ID(N'dbo.WS_Material', N'U') IS NULL
    CREATE TABLE dbo.[WS_Material] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [auftrag_id] INT NULL,
        [gebucht_am] DATETIME2 NULL);
GO
IF OBJECT_ID(N'dbo.WS_Fremdleistung', N'U') IS NULL
    CREATE TABLE dbo.[WS_Fremdleistung] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [auftrag_id] INT NULL,
        [erstellt_am] DATETIME2 NULL);
GO
IF OBJECT_ID(N'dbo.WS_Erloes', N'U') IS NULL
    CREATE TABLE dbo.[WS_Erloes] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [auftrag_id] INT NULL,
        [gebucht_am] DATETIME2 NULL);
GO
IF OBJECT_ID(N'dbo.WS_MitarbeiterKostensatz', N'U') IS NULL
    CREATE TABLE dbo.[WS_MitarbeiterKostensatz] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL,
        [mitarbeiter_id] INT NULL,
        [gueltig_ab] DATETIME2 NULL,
        [kostensatz_stunde] DECIMAL(18,2) NULL,
        [verrechnungssatz_stunde] DECIMAL(18,2) NULL,
        [notiz] NVARCHAR(MAX) NULL);
GO
-- SqlEmailReceivedRepository liest die Kopfzeilen ueber diese Sicht: je message_id die neueste
-- Zeile, Zeilen ohne message_id alle.
CREATE OR ALTER VIEW dbo.[EmailReceivedCurrent] AS
SELECT e.* FROM dbo.[EmailReceived] e
WHERE e.[message_id] IS NULL OR NOT EXISTS (SELECT 1 FROM dbo.[EmailReceived] n
    WHERE n.[firma_id] = e.[firma_id] AND n.[message_id] = e.[message_id] AND n.[id] > e.[id]);
GO
-- Eindeutige Schluessel, auf deren Verletzung das SQL antwortet: eine Abmeldung je Adresse
-- (SqlEmailMassenversandRepository), eine Reservierung je POP3-UIDL (SqlEmailPop3AbholungRepository)
-- und eine Erwaehnung je Kommentar und Benutzer (SqlKommentarErwaehnungenRepository).
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.email_abmeldung') AND name = N'UX_email_abmeldung_adresse')
    CREATE UNIQUE INDEX [UX_email_abmeldung_adresse] ON dbo.[email_abmeldung] ([firma_id], [adresse]);
GO
IF COL_LENGTH(N'dbo.Email_Pop3_Abholung', N'uidl') = -1
    -- Indexschluessel koennen nicht NVARCHAR(MAX) sein.
    ALTER TABLE dbo.[Email_Pop3_Abholung] ALTER COLUMN [uidl] NVARCHAR(450) NULL;
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.Email_Pop3_Abholung') AND name = N'UX_Email_Pop3_Abholung_uidl')
    CREATE UNIQUE INDEX [UX_Email_Pop3_Abholung_uidl] ON dbo.[Email_Pop3_Abholung] ([firma_id], [konto_id], [uidl]);
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.kommentar_erwaehnungen') AND name = N'UX_kommentar_erwaehnungen_kommentar_user')
    CREATE UNIQUE INDEX [UX_kommentar_erwaehnungen_kommentar_user] ON dbo.[kommentar_erwaehnungen] ([kommentar_id], [user_id]);
GO
-- Spalten, die die Sql*-Klassen in Tabellen mit Modell lesen oder schreiben und die das Modell
-- nicht fuehrt.
-- SqlRechnungeingangsBuchRepository.GetEurKontenAsync
IF COL_LENGTH(N'dbo.EurKonto', N'Nummer') IS NULL ALTER TABLE dbo.[EurKonto] ADD [Nummer] NVARCHAR(MAX) NULL;
IF COL_LENGTH(N'dbo.EurKonto', N'UserId') IS NULL ALTER TABLE dbo.[EurKonto] ADD [UserId] UNIQUEIDENTIFIER NULL;
IF COL_LENGTH(N'dbo.EurKonto', N'ErstelltAm') IS NULL ALTER TABLE dbo.[EurKonto] ADD [ErstelltAm] DATETIME2 NULL;
IF COL_LENGTH(N'dbo.EurKonto', N'GeandertAm') IS NULL ALTER TABLE dbo.[EurKonto] ADD [GeandertAm] DATETIME2 NULL;
-- SqlEuerFormularRepository: Speicherversion, neue Zeilen beginnen bei 0
IF COL_LENGTH(N'dbo.euer_formularstand', N'version') IS NULL ALTER TABLE dbo.[euer_formularstand] ADD [version] INT NOT NULL DEFAULT 0;
-- SqlMaschinenverwaltungRepository: Taetigkeit der Arbeitszeit, Druck- und Ersatzstand der
-- Laufkarte, Zeitereignisse mit Id (Sortierung)
IF COL_LENGTH(N'dbo.MV_ReparaturArbeitszeiten', N'taetigkeit') IS NULL ALTER TABLE dbo.[MV_ReparaturArbeitszeiten] ADD [taetigkeit] NVARCHAR(MAX) NULL;
IF COL_LENGTH(N'dbo.MV_ReparaturLaufkarten', N'letzter_druck_am') IS NULL ALTER TABLE dbo.[MV_ReparaturLaufkarten] ADD [letzter_druck_am] DATETIME2 NULL;
IF COL_LENGTH(N'dbo.MV_ReparaturLaufkarten', N'druck_anzahl') IS NULL ALTER TABLE dbo.[MV_ReparaturLaufkarten] ADD [druck_anzahl] INT NULL;
IF COL_LENGTH(N'dbo.MV_ReparaturLaufkarten', N'deaktiviert_am') IS NULL ALTER TABLE dbo.[MV_ReparaturLaufkarten] ADD [deaktiviert_am] DATETIME2 NULL;
IF COL_LENGTH(N'dbo.MV_ReparaturLaufkarten', N'deaktiviert_von') IS NULL ALTER TABLE dbo.[MV_ReparaturLaufkarten] ADD [deaktiviert_von] NVARCHAR(MAX) NULL;
IF COL_LENGTH(N'dbo.MV_ReparaturLaufkarten', N'ersetzt_am') IS NULL ALTER TABLE dbo.[MV_ReparaturLaufkarten] ADD [ersetzt_am] DATETIME2 NULL;
IF COL_LENGTH(N'dbo.MV_ReparaturLaufkarten', N'ersetzt_von') IS NULL ALTER TABLE dbo.[MV_ReparaturLaufkarten] ADD [ersetzt_von] NVARCHAR(MAX) NULL;
IF COL_LENGTH(N'dbo.MV_ReparaturZeitEreignisse', N'id') IS NULL ALTER TABLE dbo.[MV_ReparaturZeitEreignisse] ADD [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY;
-- SqlMaschinenverwaltungRepository: Startzeit der Arbeitszeit; Einsatzplanung und
-- Teilnummer der Reparatur; Stopp-Anfrage der Terminalzeit
IF COL_LENGTH(N'dbo.MV_ReparaturArbeitszeiten', N'startzeit') IS NULL ALTER TABLE dbo.[MV_ReparaturArbeitszeiten] ADD [startzeit] TIME NULL;
IF COL_LENGTH(N'dbo.MV_Reparaturen', N'geplant_datum') IS NULL ALTER TABLE dbo.[MV_Reparaturen] ADD [geplant_datum] DATETIME2 NULL;
IF COL_LENGTH(N'dbo.MV_Reparaturen', N'geplante_startzeit') IS NULL ALTER TABLE dbo.[MV_Reparaturen] ADD [geplante_startzeit] NVARCHAR(MAX) NULL;
IF COL_LENGTH(N'dbo.MV_Reparaturen', N'geplante_dauer_minuten') IS NULL ALTER TABLE dbo.[MV_Reparaturen] ADD [geplante_dauer_minuten] INT NULL;
IF COL_LENGTH(N'dbo.MV_Reparaturen', N'teil_nummer') IS NULL ALTER TABLE dbo.[MV_Reparaturen] ADD [teil_nummer] INT NULL;
IF COL_LENGTH(N'dbo.MV_TerminalTaetigkeitsZeiten', N'stop_request_id') IS NULL ALTER TABLE dbo.[MV_TerminalTaetigkeitsZeiten] ADD [stop_request_id] UNIQUEIDENTIFIER NULL;
-- Schluessel, die das SQL liest und nach denen es sortiert (SqlEmailSyncStateRepository, SqlEbayImportRepository,
-- SqlBewertungenRepository): EmailSyncState und EbayImportProdukte fuehren sie im Modell nicht; ebay_import_limiter und
-- EbayFeedbackEntries fuehren sie, doch EnsureTableAsync fuegt einer vorher angelegten Tabelle keinen Schluessel hinzu
IF COL_LENGTH(N'dbo.EmailSyncState', N'id') IS NULL ALTER TABLE dbo.[EmailSyncState] ADD [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY;
IF COL_LENGTH(N'dbo.ebay_import_limiter', N'Id') IS NULL ALTER TABLE dbo.[ebay_import_limiter] ADD [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY;
IF COL_LENGTH(N'dbo.EbayImportProdukte', N'Id') IS NULL ALTER TABLE dbo.[EbayImportProdukte] ADD [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY;
IF COL_LENGTH(N'dbo.EbayFeedbackEntries', N'Id') IS NULL ALTER TABLE dbo.[EbayFeedbackEntries] ADD [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY;
-- SqlDokumenteRepository, AbrechnungsFinalisierungsDienst, SqlDokumentZahlungsAtomik,
-- StatistikBackfillService: Positionen als JSON (Dokument.Positionen geht ueber die Endung Json
-- hierher), Abschlagsplan und Auftragsstatus
IF COL_LENGTH(N'dbo.Dokumente', N'PositionenJson') IS NULL ALTER TABLE dbo.[Dokumente] ADD [PositionenJson] NVARCHAR(MAX) NULL;
IF COL_LENGTH(N'dbo.Dokumente', N'AbschlagsPlan') IS NULL ALTER TABLE dbo.[Dokumente] ADD [AbschlagsPlan] NVARCHAR(MAX) NULL;
IF COL_LENGTH(N'dbo.Dokumente', N'Status') IS NULL ALTER TABLE dbo.[Dokumente] ADD [Status] INT NULL;
-- E2aSqlServerBackfillSpeicher: Seed-Anker der Positionsidentitaeten je Firma
IF COL_LENGTH(N'dbo.Firmen', N'PositionsIdentitaetSeed') IS NULL ALTER TABLE dbo.[Firmen] ADD [PositionsIdentitaetSeed] UNIQUEIDENTIFIER NULL;
-- SqlRechnungeingangsBuchRepository: Bank- und PayPal-Konto einer Zahlung unter den Namen, die das
-- SQL liest; sie zeigen auf die Spalten, die das Modell schreibt
IF COL_LENGTH(N'dbo.eingangbuch_Zahlungseingaenge', N'firma_bankverbindung_id') IS NULL ALTER TABLE dbo.[eingangbuch_Zahlungseingaenge] ADD [firma_bankverbindung_id] AS [FirmaBankverbindungId];
IF COL_LENGTH(N'dbo.eingangbuch_Zahlungseingaenge', N'paypal_konto_id') IS NULL ALTER TABLE dbo.[eingangbuch_Zahlungseingaenge] ADD [paypal_konto_id] AS [PaypalKontoId];
-- SqlEmailTemplateRepository.AddFolderAsync, SqlAutomaNetRepository (Protokoll),
-- SqlProduktBilderRepository
IF COL_LENGTH(N'dbo.EmailTemplateFolders', N'created_at') IS NULL ALTER TABLE dbo.[EmailTemplateFolders] ADD [created_at] DATETIME2 NULL;
IF COL_LENGTH(N'dbo.automanet_sync_log', N'aktion') IS NULL ALTER TABLE dbo.[automanet_sync_log] ADD [aktion] INT NULL;
IF COL_LENGTH(N'dbo.ProduktBilder', N'Artikel_Id') IS NULL ALTER TABLE dbo.[ProduktBilder] ADD [Artikel_Id] INT NULL;
-- Zeilenversionen, die das SQL als rowversion vergleicht (SqlArbeitsberichtRepository mit
-- SqlDbType.Timestamp, SqlFallRepository ueber CONVERT(BIGINT, row_version) und row_version_nummer);
-- die Modelle nehmen row_version deshalb aus EnsureSchemaAsync heraus. RowVer von Dokumente
-- (E2a-Backfill) und eingangbuch (SqlRechnungeingangsBuchRepository) legt kein Modell an.
IF COL_LENGTH(N'dbo.arbeitsberichte', N'row_version') IS NULL ALTER TABLE dbo.[arbeitsberichte] ADD [row_version] ROWVERSION;
IF COL_LENGTH(N'dbo.reklamationen', N'row_version') IS NULL ALTER TABLE dbo.[reklamationen] ADD [row_version] ROWVERSION;
IF COL_LENGTH(N'dbo.Dokumente', N'RowVer') IS NULL ALTER TABLE dbo.[Dokumente] ADD [RowVer] ROWVERSION;
IF COL_LENGTH(N'dbo.eingangbuch', N'RowVer') IS NULL ALTER TABLE dbo.[eingangbuch] ADD [RowVer] ROWVERSION;
GO
IF COL_LENGTH(N'dbo.reklamationen', N'row_version_nummer') IS NULL ALTER TABLE dbo.[reklamationen] ADD [row_version_nummer] AS CONVERT(BIGINT, [row_version]);
GO
-- SqlEuerFestschreibungRepository fuegt erstellt_am nicht ein: die Datenbank setzt es.
IF NOT EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = N'DF_euer_festschreibung_erstellt_am')
    ALTER TABLE dbo.[euer_festschreibung] ADD CONSTRAINT [DF_euer_festschreibung_erstellt_am] DEFAULT SYSUTCDATETIME() FOR [erstellt_am];
GO
-- SqlEuerFestschreibungRepository schreibt Kopf und Zeilen nur mit INSERT; diese INSTEAD-OF-Trigger
-- weisen Aendern und Loeschen ab (NurEinfuegenGesichertAsync zaehlt sie).
CREATE OR ALTER TRIGGER dbo.[TR_euer_festschreibung_nur_einfuegen] ON dbo.[euer_festschreibung]
INSTEAD OF UPDATE, DELETE AS
    THROW 51253, N'Eine EUeR-Festschreibung wird weder geaendert noch geloescht.', 1;
GO
CREATE OR ALTER TRIGGER dbo.[TR_euer_festschreibung_zeile_nur_einfuegen] ON dbo.[euer_festschreibung_zeile]
INSTEAD OF UPDATE, DELETE AS
    THROW 51253, N'Eine EUeR-Festschreibung wird weder geaendert noch geloescht.', 1;
