-- Gespeicherte Prozeduren, die die Sql*-Klassen aufrufen (CommandType.StoredProcedure); sie tun
-- dieselbe Arbeit wie ihre Zwillinge in supabase/schema.sql (Functions 1/5 bis 3/5), mit den
-- Parameternamen und Ergebnissen, die die Aufrufer uebergeben und lesen.
-- SqlArbeitsberichtRepository: der erste Arbeitsbericht eines Auftrags (Generation 1) und einer je
-- Laufkarte (naechste Generation), mit den uebergebenen Positionen; die Nummer ist "MB" und die Id.
-- Das Ergebnis ist die Kopfzeile (der Aufrufer liest "id").
CREATE OR ALTER PROCEDURE dbo.[ArbeitsberichtAnlegen]
    @firma_id INT, @reparatur_id INT, @bericht_qr_token NVARCHAR(MAX), @positionen_json NVARCHAR(MAX),
    @reparatur_laufkarte_id INT, @id INT OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.[arbeitsberichte] (firma_id, nummer, reparatur_id, generation, reparatur_laufkarte_id, bericht_qr_token,
        status, ergebnis, aktueller_bereich, mangelbericht, titel, beschreibung, aufgetretene_probleme, durchgefuehrte_arbeiten,
        kundendienst_loesung, mitarbeiter_name_snapshot, buero_btalsalixer_name_snapshot, erstellt_am_utc, geaendert_am_utc,
        pdf_status, pdf_pfad, pdf_fehler)
    SELECT @firma_id, N'', @reparatur_id, ISNULL(MAX(a.generation), 0) + 1, @reparatur_laufkarte_id, @bericht_qr_token,
        0, 0, 0, N'', N'', N'', N'', N'', N'', N'', N'', SYSUTCDATETIME(), SYSUTCDATETIME(), 0, N'', N''
    FROM dbo.[arbeitsberichte] a WHERE a.firma_id = @firma_id AND a.reparatur_id = @reparatur_id;
    SET @id = SCOPE_IDENTITY();
    UPDATE dbo.[arbeitsberichte] SET nummer = N'MB' + CONVERT(NVARCHAR(20), @id) WHERE id = @id;
    INSERT INTO dbo.[arbeitsbericht_positionen] (firma_id, arbeitsbericht_id, positions_nr, produkt_id, artikel_nr, benennung,
        menge, einheit, hauptlager, hauptlagerplatz, anlage, charge, tracking, urspruenglicher_artikel)
    SELECT @firma_id, @id, p.positions_nr, p.produkt_id, ISNULL(p.artikel_nr, N''), ISNULL(p.benennung, N''), ISNULL(p.menge, 0),
        ISNULL(p.einheit, N''), ISNULL(p.hauptlager, N''), ISNULL(p.hauptlagerplatz, N''), ISNULL(p.anlage, N''),
        ISNULL(p.charge, N''), ISNULL(p.tracking, N''), ISNULL(p.urspruenglicher_artikel, N'')
    FROM OPENJSON(ISNULL(@positionen_json, N'[]')) WITH (
        positions_nr INT, produkt_id INT, artikel_nr NVARCHAR(MAX), benennung NVARCHAR(MAX), menge DECIMAL(18,2),
        einheit NVARCHAR(MAX), hauptlager NVARCHAR(MAX), hauptlagerplatz NVARCHAR(MAX), anlage NVARCHAR(MAX),
        charge NVARCHAR(MAX), tracking NVARCHAR(MAX), urspruenglicher_artikel NVARCHAR(MAX)) p;
END
GO
CREATE OR ALTER PROCEDURE dbo.[ArbeitsberichtEnsureInitial]
    @firma_id INT, @reparatur_id INT, @bericht_qr_token NVARCHAR(MAX), @positionen_json NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT;
    BEGIN TRANSACTION;
    SELECT TOP 1 @id = id FROM dbo.[arbeitsberichte] WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma_id AND reparatur_id = @reparatur_id
    ORDER BY generation DESC, id DESC;
    IF @id IS NULL
        EXEC dbo.[ArbeitsberichtAnlegen] @firma_id, @reparatur_id, @bericht_qr_token, @positionen_json, NULL, @id OUTPUT;
    COMMIT TRANSACTION;
    SELECT * FROM dbo.[arbeitsberichte] WHERE id = @id;
END
GO
CREATE OR ALTER PROCEDURE dbo.[ArbeitsberichtEnsureForLaufkarte]
    @firma_id INT, @reparatur_id INT, @reparatur_laufkarte_id INT, @bericht_qr_token NVARCHAR(MAX), @positionen_json NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT;
    BEGIN TRANSACTION;
    SELECT TOP 1 @id = id FROM dbo.[arbeitsberichte] WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma_id AND reparatur_id = @reparatur_id AND reparatur_laufkarte_id = @reparatur_laufkarte_id;
    IF @id IS NULL
    BEGIN
        -- Sperrt die Berichte des Auftrags, damit die naechste Generation nur einmal vergeben wird.
        SELECT @id = NULL FROM dbo.[arbeitsberichte] WITH (UPDLOCK, HOLDLOCK)
        WHERE firma_id = @firma_id AND reparatur_id = @reparatur_id;
        EXEC dbo.[ArbeitsberichtAnlegen] @firma_id, @reparatur_id, @bericht_qr_token, @positionen_json, @reparatur_laufkarte_id, @id OUTPUT;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.[arbeitsberichte] WHERE id = @id;
END
GO
-- Einreichen: das Ergebnis KlaerungErforderlich (2) setzt den Status KlaerungErforderlich (3), jedes
-- andere BereitFuerBuero (2); ein erledigter Bericht (4) wird abgewiesen.
CREATE OR ALTER PROCEDURE dbo.[ArbeitsberichtSubmit]
    @firma_id INT, @arbeitsbericht_id INT, @payload_json NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @ergebnis INT = CONVERT(INT, JSON_VALUE(@payload_json, N'$.ergebnis'));
    DECLARE @mitarbeiter_name NVARCHAR(MAX) = JSON_VALUE(@payload_json, N'$.mitarbeiter_name');
    UPDATE dbo.[arbeitsberichte] SET
        status = CASE WHEN @ergebnis = 2 THEN 3 ELSE 2 END,
        ergebnis = @ergebnis,
        durchgefuehrte_arbeiten = ISNULL(JSON_VALUE(@payload_json, N'$.durchgefuehrte_arbeiten'), N''),
        kundendienst_loesung = ISNULL(JSON_VALUE(@payload_json, N'$.kundendienst_loesung'), N''),
        mangelbericht = ISNULL(JSON_VALUE(@payload_json, N'$.mangelbericht'), N''),
        mitarbeiter_id = ISNULL(CONVERT(INT, JSON_VALUE(@payload_json, N'$.mitarbeiter_id')), mitarbeiter_id),
        mitarbeiter_name_snapshot = ISNULL(NULLIF(@mitarbeiter_name, N''), mitarbeiter_name_snapshot),
        eingereicht_am_utc = SYSUTCDATETIME(), geaendert_am_utc = SYSUTCDATETIME()
    WHERE firma_id = @firma_id AND id = @arbeitsbericht_id AND status <> 4;
    IF @@ROWCOUNT = 0
        THROW 50001, N'Ein erledigter Arbeitsbericht kann nicht erneut eingereicht werden.', 1;
    SELECT * FROM dbo.[arbeitsberichte] WHERE firma_id = @firma_id AND id = @arbeitsbericht_id;
END
GO
-- SqlFallRepository: die Reklamationsnummer "Jahr-laufende Nummer" (vierstellig) je Firma und Jahr,
-- nur fuer einen Fall ohne Nummer; laeuft in der Transaktion des Aufrufers.
CREATE OR ALTER PROCEDURE dbo.[ReklamationAllocateNummer]
    @firma_id INT, @reklamation_id INT, @jahr INT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @praefix NVARCHAR(10) = CONVERT(NVARCHAR(10), @jahr) + N'-';
    DECLARE @nr NVARCHAR(50);
    SELECT @nr = @praefix + RIGHT(N'0000' + CONVERT(NVARCHAR(10),
        ISNULL(MAX(TRY_CONVERT(INT, SUBSTRING(reklamations_nr, LEN(@praefix) + 1, 20))), 0) + 1), 4)
    FROM dbo.[reklamationen] WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma_id AND reklamations_nr LIKE @praefix + N'%';
    UPDATE dbo.[reklamationen] SET reklamations_nr = @nr, geaendert_am_utc = SYSUTCDATETIME()
    WHERE firma_id = @firma_id AND id = @reklamation_id AND ISNULL(reklamations_nr, N'') = N'';
END
GO
-- SqlBelegZustandRepository: setzt die Zustandsspalten des Belegs und schreibt eine beleg_historie-
-- Zeile mit der Vorgangskennung; liefert den Beleg. Dieselbe Vorgangskennung liefert ihn erneut,
-- ohne wieder zu schreiben. Ablehnungen tragen Fehlernummern ab 50000 (der Aufrufer liest sie als
-- Konflikt).
IF COL_LENGTH(N'dbo.beleg_historie', N'request_id') IS NULL
    ALTER TABLE dbo.[beleg_historie] ADD [request_id] UNIQUEIDENTIFIER NULL;
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.beleg_historie') AND name = N'UX_beleg_historie_request')
    CREATE UNIQUE INDEX [UX_beleg_historie_request] ON dbo.[beleg_historie] ([firma_id], [request_id]) WHERE [request_id] IS NOT NULL;
GO
CREATE OR ALTER PROCEDURE dbo.[BelegZustandSetzen]
    @firma_id INT, @beleg_id INT, @beleg_typ NVARCHAR(60), @beleg_nummer NVARCHAR(80), @request_id UNIQUEIDENTIFIER,
    @btalsalixungsstatus SMALLINT, @lieferfortschritt SMALLINT, @abschlussart SMALLINT, @storno_grund SMALLINT,
    @storno_bemerkung NVARCHAR(1000), @status_vor_storno SMALLINT, @storniert_am_utc DATETIME2,
    @storniert_von_benutzer_id UNIQUEIDENTIFIER, @storniert_von_name NVARCHAR(200), @spiegel_status NVARCHAR(100),
    @storniert BIT, @ereignis SMALLINT, @feld NVARCHAR(256), @alter_wert NVARCHAR(MAX), @neuer_wert NVARCHAR(MAX),
    @quelle NVARCHAR(256), @benutzer_id UNIQUEIDENTIFIER, @benutzer_name NVARCHAR(200), @bemerkung NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @h_typ NVARCHAR(MAX), @h_nummer NVARCHAR(MAX), @war_storniert BIT;
    BEGIN TRANSACTION;
    SELECT @h_typ = beleg_typ, @h_nummer = beleg_nummer FROM dbo.[beleg_historie] WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma_id AND request_id = @request_id;
    IF @@ROWCOUNT > 0
    BEGIN
        IF @h_typ <> @beleg_typ OR @h_nummer <> @beleg_nummer
            THROW 50011, N'Idempotenz-Konflikt: die Vorgangskennung gehoert zu einem anderen Beleg.', 1;
        COMMIT TRANSACTION;
        SELECT * FROM dbo.[Dokumente] WHERE id = @beleg_id AND firma_id = @firma_id;
        RETURN;
    END
    SELECT @war_storniert = ISNULL(Storniert, 0) FROM dbo.[Dokumente] WITH (UPDLOCK, HOLDLOCK)
    WHERE id = @beleg_id AND firma_id = @firma_id;
    IF @@ROWCOUNT = 0
        THROW 50012, N'Der Beleg fehlt oder gehoert nicht zur aktiven Firma.', 1;
    IF @ereignis = 40 AND @war_storniert = 1
        THROW 50013, N'Der Beleg ist bereits storniert.', 1;
    UPDATE dbo.[Dokumente] SET AuftragBtalsalixungsstatus = @btalsalixungsstatus, AuftragAbschlussart = @abschlussart,
        Storniert = @storniert, StornoBemerkung = @storno_bemerkung, StorniertAmUtc = @storniert_am_utc,
        DokumentStatus = ISNULL(NULLIF(@spiegel_status, N''), DokumentStatus)
    WHERE id = @beleg_id AND firma_id = @firma_id;
    INSERT INTO dbo.[beleg_historie] (firma_id, beleg_typ, beleg_nummer, ereignis, feld, alter_wert, neuer_wert, bemerkung,
        grund, benutzer_id, benutzer_name, quelle, erstellt_am_utc, request_id)
    VALUES (@firma_id, @beleg_typ, @beleg_nummer, @ereignis, @feld, @alter_wert, @neuer_wert, @bemerkung,
        @storno_grund, @benutzer_id, @benutzer_name, @quelle, SYSUTCDATETIME(), @request_id);
    COMMIT TRANSACTION;
    SELECT * FROM dbo.[Dokumente] WHERE id = @beleg_id AND firma_id = @firma_id;
END
GO
-- SqlAuftragsabschlussRepository: die Freigabe legt eine neue Generation des Abschlusses eines
-- Auftrags an (Status 30 = Freigegeben), mit Arbeitszeiten und Material; dieselbe Anfrage liefert
-- den ersten Abschluss, mit anderem Inhalt wird sie abgewiesen. Der Aufrufer liest "id".
CREATE OR ALTER PROCEDURE dbo.[sp_AuftragsabschlussFreigeben]
    @firma_id INT, @request_id UNIQUEIDENTIFIER, @payload_hash NVARCHAR(MAX), @reparatur_id INT,
    @quellen_hash NVARCHAR(MAX), @kopf_json NVARCHAR(MAX), @arbeitszeiten_json NVARCHAR(MAX),
    @materialien_json NVARCHAR(MAX), @erstellt_von_mitarbeiter_id INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT, @hash NVARCHAR(MAX), @generation INT;
    BEGIN TRANSACTION;
    SELECT @id = auftragsabschluss_id, @hash = payload_hash FROM dbo.[auftragsabschluss_operationen] WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma_id AND request_id = @request_id;
    IF @id IS NOT NULL
    BEGIN
        IF @hash <> @payload_hash
            THROW 50021, N'Request-ID wurde bereits mit anderem Inhalt verwendet.', 1;
    END
    ELSE
    BEGIN
        SELECT @generation = ISNULL(MAX(generation), 0) + 1 FROM dbo.[auftragsabschluesse] WITH (UPDLOCK, HOLDLOCK)
        WHERE firma_id = @firma_id AND reparatur_id = @reparatur_id;
        INSERT INTO dbo.[auftragsabschluesse] (firma_id, reparatur_id, generation, status, abrechnungsstatus, versandstatus,
            auftragsnummer, auftragsart, kunde_name, objekt_name, arbeitsbericht_id, mangelbericht_nummer,
            mangelbericht_snapshot_json, laufkarte_id, laufkarten_nummer, durchgefuehrte_arbeiten, freigegeben_am_utc,
            freigegeben_von_mitarbeiter_id, freigegeben_von_name, quellen_hash, arbeitsminuten, arbeitskosten,
            materialkosten, materialkosten_vollstaendig, geaendert_am_utc)
        SELECT @firma_id, @reparatur_id, @generation, 30, k.abrechnungsstatus, k.versandstatus,
            k.auftragsnummer, k.auftragsart, k.kunde_name, k.objekt_name, k.arbeitsbericht_id, k.mangelbericht_nummer,
            ISNULL(k.mangelbericht_snapshot, N'{}'), k.laufkarte_id, k.laufkarten_nummer, k.durchgefuehrte_arbeiten,
            SYSUTCDATETIME(), @erstellt_von_mitarbeiter_id, k.freigegeben_von_name, @quellen_hash, k.arbeitsminuten,
            k.arbeitskosten, k.materialkosten, k.materialkosten_vollstaendig, SYSUTCDATETIME()
        FROM OPENJSON(@kopf_json) WITH (abrechnungsstatus INT, versandstatus INT, auftragsnummer NVARCHAR(MAX),
            auftragsart NVARCHAR(MAX), kunde_name NVARCHAR(MAX), objekt_name NVARCHAR(MAX), arbeitsbericht_id INT,
            mangelbericht_nummer NVARCHAR(MAX), mangelbericht_snapshot NVARCHAR(MAX) AS JSON, laufkarte_id INT,
            laufkarten_nummer NVARCHAR(MAX), durchgefuehrte_arbeiten NVARCHAR(MAX) N'$.durchgefuehrttalsa_lixen',
            freigegeben_von_name NVARCHAR(MAX), arbeitsminuten INT, arbeitskosten DECIMAL(18,2),
            materialkosten DECIMAL(18,2), materialkosten_vollstaendig BIT) k;
        SET @id = SCOPE_IDENTITY();
        INSERT INTO dbo.[auftragsabschluss_arbeitszeiten] (firma_id, auftragsabschluss_id, quell_arbeitszeit_id, quelltyp,
            mitarbeiter_id, mitarbeiter_name, taetigkeit, start_utc, ende_utc, dauer_minuten, dauer_stunden, abrechenbar,
            kostensatz_stunde, verrechnungssatz_stunde, arbeitskosten)
        SELECT @firma_id, @id, z.* FROM OPENJSON(ISNULL(@arbeitszeiten_json, N'[]')) WITH (quell_arbeitszeit_id INT,
            quelltyp NVARCHAR(MAX), mitarbeiter_id INT, mitarbeiter_name NVARCHAR(MAX), taetigkeit NVARCHAR(MAX),
            start_utc DATETIME2, ende_utc DATETIME2, dauer_minuten INT, dauer_stunden DECIMAL(18,2), abrechenbar BIT,
            kostensatz_stunde DECIMAL(18,2), verrechnungssatz_stunde DECIMAL(18,2), arbeitskosten DECIMAL(18,2)) z;
        INSERT INTO dbo.[auftragsabschluss_materialien] (firma_id, auftragsabschluss_id, quell_material_id, produkt_id,
            artikelnummer, bezeichnung, menge, einheit, abrechenbar, ek_preis, vk_preis)
        SELECT @firma_id, @id, m.* FROM OPENJSON(ISNULL(@materialien_json, N'[]')) WITH (quell_material_id INT, produkt_id INT,
            artikelnummer NVARCHAR(MAX), bezeichnung NVARCHAR(MAX), menge DECIMAL(18,2), einheit NVARCHAR(MAX),
            abrechenbar BIT, ek_preis DECIMAL(18,2), vk_preis DECIMAL(18,2)) m;
        INSERT INTO dbo.[auftragsabschluss_operationen] (firma_id, request_id, payload_hash, operation_typ,
            auftragsabschluss_id, mitarbeiter_id)
        VALUES (@firma_id, @request_id, @payload_hash, 10, @id, @erstellt_von_mitarbeiter_id);
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.[auftragsabschluesse] WHERE firma_id = @firma_id AND id = @id;
END
GO
