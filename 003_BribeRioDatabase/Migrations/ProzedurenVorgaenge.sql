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
        kundendienst_loesung, mitarbeiter_name_snapshot, buero_bearbeiter_name_snapshot, erstellt_am_utc, geaendert_am_utc,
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
-- nur fuer einen Fall ohne Nummer, mit dem Historieneintrag NummerVergeben (10); laeuft in der
-- Transaktion des Aufrufers.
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
    IF @@ROWCOUNT > 0
        INSERT INTO dbo.[reklamation_historie] (firma_id, reklamation_id, objekt_typ, objekt_id, ereignis, feld, alter_wert,
            neuer_wert, begruendung, erstellt_von_name, erstellt_am_utc)
        VALUES (@firma_id, @reklamation_id, 0, @reklamation_id, 10, N'reklamations_nr', N'', @nr, N'', N'', SYSUTCDATETIME());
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
    @bearbeitungsstatus SMALLINT, @lieferfortschritt SMALLINT, @abschlussart SMALLINT, @storno_grund SMALLINT,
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
    UPDATE dbo.[Dokumente] SET AuftragBearbeitungsstatus = @bearbeitungsstatus, AuftragAbschlussart = @abschlussart,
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
            start_utc DATETIMEOFFSET, ende_utc DATETIMEOFFSET, dauer_minuten INT, dauer_stunden DECIMAL(18,2), abrechenbar BIT,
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
-- Antworten je Vorgang (vorgang_id) der Lagerprozeduren: eine Wiederholung bekommt die erste Antwort.
IF OBJECT_ID(N'dbo.lager_vorgaenge', N'U') IS NULL
    CREATE TABLE dbo.[lager_vorgaenge] (
        [firma_id] INT NOT NULL,
        [funktion] NVARCHAR(100) NOT NULL,
        [vorgang_id] UNIQUEIDENTIFIER NOT NULL,
        [antwort] NVARCHAR(MAX) NULL,
        [erstellt_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
        PRIMARY KEY ([firma_id], [funktion], [vorgang_id]));
GO
-- Bestand eines Artikels an einem Lagerort um @delta aendern (Zeile mit 0 anlegen, wenn sie fehlt);
-- liefert den Bestand vorher und nachher. Ein negativer Bestand wird abgewiesen (52551).
CREATE OR ALTER PROCEDURE dbo.[LagerBestandAendern]
    @firma_id INT, @produkt_id INT, @lagerort_id INT, @delta INT, @benutzer_id UNIQUEIDENTIFIER,
    @bestand_vorher INT OUTPUT, @bestand_nachher INT OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @id INT;
    SELECT TOP 1 @id = id, @bestand_vorher = ISNULL(bestand_menge, 0) FROM dbo.[lagerbestaende] WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma_id AND produkt_id = @produkt_id AND lagerort_id = @lagerort_id ORDER BY id;
    IF @id IS NULL
    BEGIN
        INSERT INTO dbo.[lagerbestaende] (firma_id, produkt_id, lagerort_id, bestand_menge, reserviert_menge, bestellt_menge,
            mindestbestand, maximalbestand, meldebestand, letztes_update, auftrags_reserviert_menge, user_id)
        VALUES (@firma_id, @produkt_id, @lagerort_id, 0, 0, 0, 0, 0, 0, SYSUTCDATETIME(), 0,
            ISNULL(@benutzer_id, '00000000-0000-0000-0000-000000000000'));
        SET @id = SCOPE_IDENTITY();
        SET @bestand_vorher = 0;
    END
    SET @bestand_nachher = @bestand_vorher + @delta;
    IF @bestand_nachher < 0
    BEGIN
        DECLARE @meldung NVARCHAR(400) = N'Die Buchung von Produkt #' + CONVERT(NVARCHAR(20), @produkt_id)
            + N' würde den Bestand negativ machen.';
        THROW 52551, @meldung, 1;
    END
    UPDATE dbo.[lagerbestaende] SET bestand_menge = @bestand_nachher, letztes_update = SYSUTCDATETIME() WHERE id = @id;
END
GO
-- SqlLagerRepository.BuchenAtomarAsync (LagerBuchungsFormat.Erstelle): eine Buchung ein/aus/um/kor mit
-- Lagerbewegung; liefert den Bestand danach (am Zielort, bei "aus" am Quellort). Eine Korrektur, deren
-- erwarteter Bestand nicht mehr stimmt, wird abgewiesen. Fehler 52550 bis 52555 reicht der Aufrufer
-- mit ihrer Meldung weiter.
CREATE OR ALTER PROCEDURE dbo.[LagerBuchenAtomar]
    @auftrag NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @firma INT, @produkt INT, @modus NVARCHAR(10), @menge INT, @von INT, @nach INT, @vorgang UNIQUEIDENTIFIER,
        @benutzer UNIQUEIDENTIFIER, @datum NVARCHAR(50), @referenz NVARCHAR(MAX), @notiz NVARCHAR(MAX), @charge NVARCHAR(MAX),
        @seriennummer NVARCHAR(MAX), @mhd NVARCHAR(50), @soll_vorher INT, @soll_nachher INT,
        @antwort NVARCHAR(MAX), @delta INT, @typ INT, @vorher INT, @nachher INT, @x INT;
    SELECT @firma = firma_id, @produkt = produkt_id, @modus = modus, @menge = menge, @von = von, @nach = nach,
        @vorgang = vorgang_id, @benutzer = benutzer_id, @datum = datum, @referenz = referenz, @notiz = notiz,
        @charge = charge, @seriennummer = seriennummer, @mhd = mhd, @soll_vorher = bestand_vorher,
        @soll_nachher = bestand_nachher
    FROM OPENJSON(@auftrag) WITH (firma_id INT, produkt_id INT, modus NVARCHAR(10), menge INT, von INT, nach INT,
        vorgang_id UNIQUEIDENTIFIER, benutzer_id UNIQUEIDENTIFIER, datum NVARCHAR(50), referenz NVARCHAR(MAX),
        notiz NVARCHAR(MAX), charge NVARCHAR(MAX), seriennummer NVARCHAR(MAX), mhd NVARCHAR(50), bestand_vorher INT,
        bestand_nachher INT);
    BEGIN TRANSACTION;
    SELECT @antwort = antwort FROM dbo.[lager_vorgaenge] WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma AND funktion = N'LagerBuchenAtomar' AND vorgang_id = @vorgang;
    IF @@ROWCOUNT > 0
    BEGIN
        COMMIT TRANSACTION;
        SELECT CONVERT(INT, @antwort);
        RETURN;
    END
    IF @menge IS NULL OR @menge < 0 OR ISNULL(@modus, N'') NOT IN (N'ein', N'aus', N'um', N'kor')
        THROW 52550, N'Ungültige Lagerbuchung.', 1;
    IF @modus = N'ein'
    BEGIN
        SELECT @typ = 0, @delta = @menge;
        EXEC dbo.[LagerBestandAendern] @firma, @produkt, @nach, @menge, @benutzer, @vorher OUTPUT, @nachher OUTPUT;
    END
    ELSE IF @modus = N'aus'
    BEGIN
        SELECT @typ = 1, @delta = -@menge;
        EXEC dbo.[LagerBestandAendern] @firma, @produkt, @von, @delta, @benutzer, @vorher OUTPUT, @nachher OUTPUT;
    END
    ELSE IF @modus = N'um'
    BEGIN
        SELECT @typ = 2, @delta = -@menge;
        EXEC dbo.[LagerBestandAendern] @firma, @produkt, @von, @delta, @benutzer, @vorher OUTPUT, @x OUTPUT;
        SET @delta = @menge;
        EXEC dbo.[LagerBestandAendern] @firma, @produkt, @nach, @menge, @benutzer, @vorher OUTPUT, @nachher OUTPUT;
    END
    ELSE
    BEGIN
        SET @typ = 4;
        SELECT TOP 1 @vorher = ISNULL(bestand_menge, 0) FROM dbo.[lagerbestaende] WITH (UPDLOCK, HOLDLOCK)
        WHERE firma_id = @firma AND produkt_id = @produkt AND lagerort_id = @nach ORDER BY id;
        IF ISNULL(@vorher, 0) <> @soll_vorher
            THROW 52552, N'Der Bestand hat sich inzwischen geändert.', 1;
        SET @delta = @soll_nachher - ISNULL(@vorher, 0);
        EXEC dbo.[LagerBestandAendern] @firma, @produkt, @nach, @delta, @benutzer, @vorher OUTPUT, @nachher OUTPUT;
    END
    INSERT INTO dbo.[lagerbewegungen] (firma_id, produkt_id, lagerort_von_id, lagerort_nach_id, menge_delta, bewegung_typ,
        datum, referenz, notiz, user_id, charge, seriennummer, mhd, bestand_vorher, bestand_nachher)
    VALUES (@firma, @produkt, @von, @nach, @delta, @typ,
        ISNULL(CONVERT(DATETIME2, CONVERT(DATETIMEOFFSET, @datum)), SYSUTCDATETIME()), ISNULL(@referenz, N''),
        ISNULL(@notiz, N''), @benutzer, @charge, @seriennummer, CONVERT(DATETIME2, CONVERT(DATETIMEOFFSET, @mhd)),
        @vorher, @nachher);
    INSERT INTO dbo.[lager_vorgaenge] (firma_id, funktion, vorgang_id, antwort)
    VALUES (@firma, N'LagerBuchenAtomar', @vorgang, CONVERT(NVARCHAR(20), @nachher));
    COMMIT TRANSACTION;
    SELECT @nachher;
END
GO
-- SqlLagerRepository.PflegeBestandsfelderAtomarAsync (LagerBestandPflegeauftrag.Json): setzt nur die
-- mitgesendeten Felder der Bestandszeile und liefert deren Bestand.
CREATE OR ALTER PROCEDURE dbo.[LagerBestandsfelderPflegen]
    @auftrag NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @bestand TABLE (bestand INT);
    UPDATE b SET
        reserviert_menge = CASE WHEN EXISTS (SELECT 1 FROM OPENJSON(@auftrag) WHERE [key] = N'reserviert_menge')
            THEN CONVERT(INT, JSON_VALUE(@auftrag, N'$.reserviert_menge')) ELSE b.reserviert_menge END,
        bestellt_menge = CASE WHEN EXISTS (SELECT 1 FROM OPENJSON(@auftrag) WHERE [key] = N'bestellt_menge')
            THEN CONVERT(INT, JSON_VALUE(@auftrag, N'$.bestellt_menge')) ELSE b.bestellt_menge END,
        mindestbestand = CASE WHEN EXISTS (SELECT 1 FROM OPENJSON(@auftrag) WHERE [key] = N'mindestbestand')
            THEN CONVERT(INT, JSON_VALUE(@auftrag, N'$.mindestbestand')) ELSE b.mindestbestand END,
        maximalbestand = CASE WHEN EXISTS (SELECT 1 FROM OPENJSON(@auftrag) WHERE [key] = N'maximalbestand')
            THEN CONVERT(INT, JSON_VALUE(@auftrag, N'$.maximalbestand')) ELSE b.maximalbestand END,
        letztes_update = SYSUTCDATETIME()
    OUTPUT ISNULL(inserted.bestand_menge, 0) INTO @bestand
    FROM dbo.[lagerbestaende] b
    WHERE b.id = CONVERT(INT, JSON_VALUE(@auftrag, N'$.id')) AND b.firma_id = CONVERT(INT, JSON_VALUE(@auftrag, N'$.firma_id'))
      AND b.produkt_id = CONVERT(INT, JSON_VALUE(@auftrag, N'$.produkt_id'))
      AND b.lagerort_id = CONVERT(INT, JSON_VALUE(@auftrag, N'$.lagerort_id'));
    IF @@ROWCOUNT = 0
        THROW 52553, N'Die Bestandszeile gibt es nicht mehr.', 1;
    SELECT bestand FROM @bestand;
END
GO
-- Eine Lagerbewegung mit Bestandsaenderung am Ort (Zugang nach, Abgang von); schreibt die Buchung in
-- #buchungen des Aufrufers (menge = abgebaute Menge, Rueckgaben negativ).
CREATE OR ALTER PROCEDURE dbo.[LagerBewegungBuchen]
    @auftrag NVARCHAR(MAX), @produkt_id INT, @lagerort_id INT, @delta INT, @typ INT, @referenz NVARCHAR(MAX),
    @notiz NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @firma INT = CONVERT(INT, JSON_VALUE(@auftrag, N'$.firma_id')),
        @benutzer UNIQUEIDENTIFIER = CONVERT(UNIQUEIDENTIFIER, JSON_VALUE(@auftrag, N'$.benutzer_id')),
        @vorher INT, @nachher INT;
    EXEC dbo.[LagerBestandAendern] @firma, @produkt_id, @lagerort_id, @delta, @benutzer, @vorher OUTPUT, @nachher OUTPUT;
    INSERT INTO dbo.[lagerbewegungen] (firma_id, produkt_id, lagerort_von_id, lagerort_nach_id, menge_delta, bewegung_typ,
        datum, referenz, notiz, user_id, bestand_vorher, bestand_nachher)
    VALUES (@firma, @produkt_id, CASE WHEN @delta < 0 THEN @lagerort_id END, CASE WHEN @delta > 0 THEN @lagerort_id END,
        @delta, @typ, ISNULL(CONVERT(DATETIME2, CONVERT(DATETIMEOFFSET, JSON_VALUE(@auftrag, N'$.datum'))), SYSUTCDATETIME()),
        @referenz, @notiz, @benutzer, @vorher, @nachher);
    INSERT INTO #buchungen (produkt_id, lagerort_id, menge, bestand_vorher, bestand_nachher)
    VALUES (@produkt_id, @lagerort_id, -@delta, @vorher, @nachher);
END
GO
-- Der Warenausgang einer Belegkette (StornoLagerRueckbuchung.PlaneKette): je Artikel wird der netto
-- gebuchte Abgang der Kettenreferenzen (Typ 5/7, referenzen_bisher) auf #soll des Aufrufers (Artikel,
-- Abgang) gebracht. Mehr Abgang geht mit "referenz" (Typ 5) von den Orten mit Bestand ab; reicht der
-- Bestand nicht, wird nichts gebucht ("fehlbestand"). Weniger Abgang kommt mit "rueckgabe_referenz"
-- (Typ 7) an die Orte des Abgangs zurueck, die hoechste Orts-Id zuerst. Artikel ohne jede
-- Bestandszeile bleiben ungebucht (ohne_bestand). Liefert die Antwort, wie LiesVerkauf sie liest.
CREATE OR ALTER PROCEDURE dbo.[LagerVerkaufAusfuehren]
    @auftrag NVARCHAR(MAX), @antwort NVARCHAR(MAX) OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @firma INT = CONVERT(INT, JSON_VALUE(@auftrag, N'$.firma_id')),
        @referenz NVARCHAR(MAX) = JSON_VALUE(@auftrag, N'$.referenz'),
        @rueckgabe_referenz NVARCHAR(MAX) = JSON_VALUE(@auftrag, N'$.rueckgabe_referenz'),
        @notiz NVARCHAR(MAX) = LTRIM(RTRIM(ISNULL(JSON_VALUE(@auftrag, N'$.beleg_typ'), N'') + N' '
            + ISNULL(JSON_VALUE(@auftrag, N'$.beleg_nummer'), N''))),
        @produkt INT = 0, @diff INT, @ort INT, @menge INT, @delta INT, @lieferungen NVARCHAR(MAX) = N'[]';
    CREATE TABLE #kette (produkt_id INT, ort INT, abgang INT);
    INSERT INTO #kette (produkt_id, ort, abgang)
    SELECT b.produkt_id, COALESCE(b.lagerort_von_id, b.lagerort_nach_id, 0), -SUM(b.menge_delta)
    FROM dbo.[lagerbewegungen] b
    WHERE b.firma_id = @firma AND b.bewegung_typ IN (5, 7)
      AND LOWER(LTRIM(RTRIM(b.referenz))) IN (SELECT LOWER(LTRIM(RTRIM(r.value))) FROM OPENJSON(@auftrag, N'$.referenzen_bisher') r)
    GROUP BY b.produkt_id, COALESCE(b.lagerort_von_id, b.lagerort_nach_id, 0);
    DECLARE @diffs TABLE (produkt_id INT PRIMARY KEY, diff INT);
    INSERT INTO @diffs (produkt_id, diff)
    SELECT s.produkt_id, s.menge - ISNULL((SELECT SUM(k.abgang) FROM #kette k WHERE k.produkt_id = s.produkt_id), 0) FROM #soll s;
    DECLARE @ohne TABLE (produkt_id INT);
    INSERT INTO @ohne (produkt_id)
    SELECT d.produkt_id FROM @diffs d
    WHERE d.diff > 0 AND NOT EXISTS (SELECT 1 FROM dbo.[lagerbestaende] b WHERE b.firma_id = @firma AND b.produkt_id = d.produkt_id);
    -- Erst pruefen, dann buchen: ein Fehlbestand laesst alles ungebucht.
    DECLARE @fehl TABLE (produkt_id INT, benoetigt INT, verfuegbar INT);
    INSERT INTO @fehl (produkt_id, benoetigt, verfuegbar)
    SELECT d.produkt_id, d.diff, v.verfuegbar FROM @diffs d
    CROSS APPLY (SELECT ISNULL(SUM(b.bestand_menge), 0) AS verfuegbar FROM dbo.[lagerbestaende] b
                 WHERE b.firma_id = @firma AND b.produkt_id = d.produkt_id AND b.bestand_menge > 0) v
    WHERE d.diff > 0 AND d.produkt_id NOT IN (SELECT produkt_id FROM @ohne) AND v.verfuegbar < d.diff;
    IF NOT EXISTS (SELECT 1 FROM @fehl)
    BEGIN
        WHILE 1 = 1
        BEGIN
            SELECT TOP 1 @produkt = d.produkt_id, @diff = d.diff FROM @diffs d
            WHERE d.produkt_id > @produkt AND d.diff <> 0 AND d.produkt_id NOT IN (SELECT produkt_id FROM @ohne)
            ORDER BY d.produkt_id;
            IF @@ROWCOUNT = 0 BREAK;
            SET @ort = NULL;
            WHILE @diff > 0
            BEGIN
                SELECT TOP 1 @ort = b.lagerort_id, @menge = b.bestand_menge FROM dbo.[lagerbestaende] b
                WHERE b.firma_id = @firma AND b.produkt_id = @produkt AND b.bestand_menge > 0
                  AND (@ort IS NULL OR b.lagerort_id > @ort)
                ORDER BY b.lagerort_id;
                IF @@ROWCOUNT = 0 BREAK;
                SET @delta = -CASE WHEN @menge < @diff THEN @menge ELSE @diff END;
                EXEC dbo.[LagerBewegungBuchen] @auftrag, @produkt, @ort, @delta, 5, @referenz, @notiz;
                SET @diff = @diff + @delta;
            END
            WHILE @diff < 0
            BEGIN
                SELECT TOP 1 @ort = k.ort, @menge = k.abgang FROM #kette k
                WHERE k.produkt_id = @produkt AND k.abgang > 0 AND (@ort IS NULL OR k.ort < @ort)
                ORDER BY k.ort DESC;
                IF @@ROWCOUNT = 0 BREAK;
                SET @delta = CASE WHEN @menge < -@diff THEN @menge ELSE -@diff END;
                EXEC dbo.[LagerBewegungBuchen] @auftrag, @produkt, @ort, @delta, 7, @rueckgabe_referenz, @notiz;
                SET @diff = @diff + @delta;
            END
        END
        IF JSON_VALUE(@auftrag, N'$.modus') = N'buchen'
            SET @lieferungen = ISNULL((SELECT z.quell_schluessel AS schluessel, z.lager_menge AS menge
                FROM OPENJSON(@auftrag, N'$.zeilen') WITH (quell_schluessel NVARCHAR(MAX), lager_menge INT) z
                WHERE z.quell_schluessel IS NOT NULL FOR JSON PATH), N'[]');
    END
    SET @antwort = (SELECT
        CASE WHEN EXISTS (SELECT 1 FROM @fehl) THEN N'fehlbestand'
             WHEN EXISTS (SELECT 1 FROM #buchungen) THEN N'ok' ELSE N'unveraendert' END AS status,
        JSON_QUERY(ISNULL((SELECT produkt_id, lagerort_id, menge, bestand_vorher, bestand_nachher FROM #buchungen
            ORDER BY nr FOR JSON PATH), N'[]')) AS buchungen,
        JSON_QUERY(ISNULL((SELECT produkt_id, benoetigt, verfuegbar FROM @fehl ORDER BY produkt_id FOR JSON PATH), N'[]')) AS fehlmengen,
        JSON_QUERY(ISNULL((SELECT produkt_id FROM @ohne ORDER BY produkt_id FOR JSON PATH), N'[]')) AS ohne_bestand,
        JSON_QUERY(@lieferungen) AS lieferungen
        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER);
END
GO
-- SqlLagerReservierungRepository.VerkaufBuchenAsync (AuftragsReservierungFormat.BaueVerkauf): "buchen"
-- bringt den Abgang der Kette auf die Zeilenmengen, "storno" und "loeschen" auf 0. Wiederholung:
-- erste Antwort.
CREATE OR ALTER PROCEDURE dbo.[LagerVerkaufBuchen]
    @auftrag NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @firma INT = CONVERT(INT, JSON_VALUE(@auftrag, N'$.firma_id')),
        @vorgang UNIQUEIDENTIFIER = CONVERT(UNIQUEIDENTIFIER, JSON_VALUE(@auftrag, N'$.vorgang_id')), @antwort NVARCHAR(MAX);
    CREATE TABLE #soll (produkt_id INT, menge INT);
    CREATE TABLE #buchungen (nr INT IDENTITY(1,1), produkt_id INT, lagerort_id INT, menge INT, bestand_vorher INT, bestand_nachher INT);
    BEGIN TRANSACTION;
    SELECT @antwort = antwort FROM dbo.[lager_vorgaenge] WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma AND funktion = N'LagerVerkaufBuchen' AND vorgang_id = @vorgang;
    IF @@ROWCOUNT = 0
    BEGIN
        INSERT INTO #soll (produkt_id, menge)
        SELECT p.produkt_id, CASE WHEN JSON_VALUE(@auftrag, N'$.modus') = N'buchen' THEN ISNULL(z.menge, 0) ELSE 0 END
        FROM (SELECT x.produkt_id FROM OPENJSON(@auftrag, N'$.zeilen') WITH (produkt_id INT) x
              UNION
              SELECT b.produkt_id FROM dbo.[lagerbewegungen] b
              WHERE b.firma_id = @firma AND b.bewegung_typ IN (5, 7)
                AND LOWER(LTRIM(RTRIM(b.referenz))) IN (SELECT LOWER(LTRIM(RTRIM(r.value))) FROM OPENJSON(@auftrag, N'$.referenzen_bisher') r)) p
        LEFT JOIN (SELECT x.produkt_id, SUM(x.lager_menge) AS menge
                   FROM OPENJSON(@auftrag, N'$.zeilen') WITH (produkt_id INT, lager_menge INT) x GROUP BY x.produkt_id) z
          ON z.produkt_id = p.produkt_id;
        EXEC dbo.[LagerVerkaufAusfuehren] @auftrag, @antwort OUTPUT;
        INSERT INTO dbo.[lager_vorgaenge] (firma_id, funktion, vorgang_id, antwort)
        VALUES (@firma, N'LagerVerkaufBuchen', @vorgang, @antwort);
    END
    COMMIT TRANSACTION;
    SELECT @antwort;
END
GO
-- SqlLagerRepository.BucheBelegRuecknahmeAtomarAsync (BaueVerkauf): nimmt die Zeilenmengen aus dem
-- Abgang der Kette wieder ans Lager zurueck (ohne Zeilen den ganzen Abgang). Wiederholung: erste Antwort.
CREATE OR ALTER PROCEDURE dbo.[LagerBelegRuecknahme]
    @auftrag NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @firma INT = CONVERT(INT, JSON_VALUE(@auftrag, N'$.firma_id')),
        @vorgang UNIQUEIDENTIFIER = CONVERT(UNIQUEIDENTIFIER, JSON_VALUE(@auftrag, N'$.vorgang_id')), @antwort NVARCHAR(MAX),
        @ohne_zeilen BIT = CASE WHEN EXISTS (SELECT 1 FROM OPENJSON(@auftrag, N'$.zeilen')) THEN 0 ELSE 1 END;
    CREATE TABLE #soll (produkt_id INT, menge INT);
    CREATE TABLE #buchungen (nr INT IDENTITY(1,1), produkt_id INT, lagerort_id INT, menge INT, bestand_vorher INT, bestand_nachher INT);
    BEGIN TRANSACTION;
    SELECT @antwort = antwort FROM dbo.[lager_vorgaenge] WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma AND funktion = N'LagerBelegRuecknahme' AND vorgang_id = @vorgang;
    IF @@ROWCOUNT = 0
    BEGIN
        INSERT INTO #soll (produkt_id, menge)
        SELECT k.produkt_id, CASE WHEN @ohne_zeilen = 1 OR k.abgang - ISNULL(z.menge, 0) < 0 THEN 0
                                  ELSE k.abgang - ISNULL(z.menge, 0) END
        FROM (SELECT b.produkt_id, -SUM(b.menge_delta) AS abgang FROM dbo.[lagerbewegungen] b
              WHERE b.firma_id = @firma AND b.bewegung_typ IN (5, 7)
                AND LOWER(LTRIM(RTRIM(b.referenz))) IN (SELECT LOWER(LTRIM(RTRIM(r.value))) FROM OPENJSON(@auftrag, N'$.referenzen_bisher') r)
              GROUP BY b.produkt_id) k
        LEFT JOIN (SELECT x.produkt_id, SUM(x.lager_menge) AS menge
                   FROM OPENJSON(@auftrag, N'$.zeilen') WITH (produkt_id INT, lager_menge INT) x GROUP BY x.produkt_id) z
          ON z.produkt_id = k.produkt_id
        WHERE @ohne_zeilen = 1 OR z.produkt_id IS NOT NULL;
        EXEC dbo.[LagerVerkaufAusfuehren] @auftrag, @antwort OUTPUT;
        INSERT INTO dbo.[lager_vorgaenge] (firma_id, funktion, vorgang_id, antwort)
        VALUES (@firma, N'LagerBelegRuecknahme', @vorgang, @antwort);
    END
    COMMIT TRANSACTION;
    SELECT @antwort;
END
GO
-- SqlLagerReservierungRepository.KorrekturRueckgabeBuchenAsync (BaueKorrekturRueckgabe): die
-- Rueckgabemengen der Korrektur kommen mit "referenz" und der Notiz "<beleg_typ> <beleg_nummer>" (Typ 7)
-- an den Ort des Abgangs zurueck; schon Gebuchtes derselben Korrektur wird nur ergaenzt. Ist die
-- Rechnung aufgehoben (aufhebungs_referenzen gebucht), wird nichts gebucht. Wiederholung: erste Antwort.
CREATE OR ALTER PROCEDURE dbo.[LagerKorrekturRueckgabeBuchen]
    @auftrag NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @firma INT = CONVERT(INT, JSON_VALUE(@auftrag, N'$.firma_id')),
        @vorgang UNIQUEIDENTIFIER = CONVERT(UNIQUEIDENTIFIER, JSON_VALUE(@auftrag, N'$.vorgang_id')), @antwort NVARCHAR(MAX),
        @referenz NVARCHAR(MAX) = JSON_VALUE(@auftrag, N'$.referenz'),
        @notiz NVARCHAR(MAX) = LTRIM(RTRIM(ISNULL(JSON_VALUE(@auftrag, N'$.beleg_typ'), N'') + N' '
            + ISNULL(JSON_VALUE(@auftrag, N'$.beleg_nummer'), N''))),
        @produkt INT = 0, @menge INT, @ort INT;
    CREATE TABLE #buchungen (nr INT IDENTITY(1,1), produkt_id INT, lagerort_id INT, menge INT, bestand_vorher INT, bestand_nachher INT);
    DECLARE @ohne TABLE (produkt_id INT);
    BEGIN TRANSACTION;
    SELECT @antwort = antwort FROM dbo.[lager_vorgaenge] WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma AND funktion = N'LagerKorrekturRueckgabeBuchen' AND vorgang_id = @vorgang;
    IF @@ROWCOUNT = 0
    BEGIN
        IF NOT EXISTS (SELECT 1 FROM dbo.[lagerbewegungen] b
                       WHERE b.firma_id = @firma AND b.bewegung_typ IN (5, 7)
                         AND LTRIM(RTRIM(b.referenz)) IN (SELECT LTRIM(RTRIM(r.value))
                             FROM OPENJSON(@auftrag, N'$.rueckgabe.aufhebungs_referenzen') r))
        BEGIN
            WHILE 1 = 1
            BEGIN
                SELECT TOP 1 @produkt = x.produkt_id, @menge = x.menge - ISNULL((SELECT SUM(b.menge_delta) FROM dbo.[lagerbewegungen] b
                    WHERE b.firma_id = @firma AND b.produkt_id = x.produkt_id AND b.bewegung_typ IN (5, 7)
                      AND LTRIM(RTRIM(b.referenz)) = LTRIM(RTRIM(@referenz)) AND LTRIM(RTRIM(b.notiz)) = @notiz), 0)
                FROM OPENJSON(@auftrag, N'$.rueckgabe.mengen') WITH (produkt_id INT, menge INT) x
                WHERE x.produkt_id > @produkt ORDER BY x.produkt_id;
                IF @@ROWCOUNT = 0 BREAK;
                IF @menge <= 0 CONTINUE;
                SET @ort = NULL;
                SELECT TOP 1 @ort = COALESCE(b.lagerort_von_id, b.lagerort_nach_id) FROM dbo.[lagerbewegungen] b
                WHERE b.firma_id = @firma AND b.produkt_id = @produkt AND b.bewegung_typ = 5
                  AND LOWER(LTRIM(RTRIM(b.referenz))) IN (SELECT LOWER(LTRIM(RTRIM(r.value))) FROM OPENJSON(@auftrag, N'$.referenzen_bisher') r)
                ORDER BY b.id DESC;
                IF @ort IS NULL
                    INSERT INTO @ohne (produkt_id) VALUES (@produkt);
                ELSE
                    EXEC dbo.[LagerBewegungBuchen] @auftrag, @produkt, @ort, @menge, 7, @referenz, @notiz;
            END
        END
        SET @antwort = (SELECT
            CASE WHEN EXISTS (SELECT 1 FROM #buchungen) THEN N'ok' ELSE N'unveraendert' END AS status,
            JSON_QUERY(ISNULL((SELECT produkt_id, lagerort_id, menge, bestand_vorher, bestand_nachher FROM #buchungen
                ORDER BY nr FOR JSON PATH), N'[]')) AS buchungen,
            JSON_QUERY(N'[]') AS fehlmengen,
            JSON_QUERY(ISNULL((SELECT produkt_id FROM @ohne FOR JSON PATH), N'[]')) AS ohne_bestand,
            JSON_QUERY(N'[]') AS lieferungen
            FOR JSON PATH, WITHOUT_ARRAY_WRAPPER);
        INSERT INTO dbo.[lager_vorgaenge] (firma_id, funktion, vorgang_id, antwort)
        VALUES (@firma, N'LagerKorrekturRueckgabeBuchen', @vorgang, @antwort);
    END
    COMMIT TRANSACTION;
    SELECT @antwort;
END
GO
-- Teilt der Reservierung ihre offene Menge (bestellt - geliefert, solange aktiv) neu zu: an der Vorgabe
-- oder an den Lagerorten des Artikels (nach Id), je Ort hoechstens der Bestand, den andere
-- Reservierungen noch nicht halten. Liefert die zugeteilte Menge.
CREATE OR ALTER PROCEDURE dbo.[AuftragReservierungZuteilen]
    @reservierung_id INT, @zugeteilt DECIMAL(18,4) OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @firma INT, @produkt INT, @vorgabe INT, @offen DECIMAL(18,4), @ort INT = NULL, @bestand DECIMAL(18,4),
        @frei DECIMAL(18,4), @menge DECIMAL(18,4);
    SET @zugeteilt = 0;
    SELECT @firma = firma_id, @produkt = produkt_id, @vorgabe = lagerort_vorgabe_id,
        @offen = CASE WHEN aktiv = 1 AND ISNULL(bestellt_menge, 0) - ISNULL(geliefert_menge, 0) > 0
                      THEN ISNULL(bestellt_menge, 0) - ISNULL(geliefert_menge, 0) ELSE 0 END
    FROM dbo.[auftrag_reservierungen] WITH (UPDLOCK, HOLDLOCK) WHERE id = @reservierung_id;
    DELETE FROM dbo.[auftrag_reservierung_zuteilungen] WHERE reservierung_id = @reservierung_id;
    WHILE @offen > 0
    BEGIN
        SELECT TOP 1 @ort = b.lagerort_id, @bestand = SUM(ISNULL(b.bestand_menge, 0)) FROM dbo.[lagerbestaende] b
        WHERE b.firma_id = @firma AND b.produkt_id = @produkt AND (@vorgabe IS NULL OR b.lagerort_id = @vorgabe)
          AND (@ort IS NULL OR b.lagerort_id > @ort)
        GROUP BY b.lagerort_id ORDER BY b.lagerort_id;
        IF @@ROWCOUNT = 0 BREAK;
        SELECT @frei = @bestand - ISNULL(SUM(z.menge), 0) FROM dbo.[auftrag_reservierung_zuteilungen] z
        WHERE z.firma_id = @firma AND z.produkt_id = @produkt AND z.lagerort_id = @ort;
        SET @menge = CASE WHEN @offen < @frei THEN @offen ELSE @frei END;
        IF @menge <= 0 CONTINUE;
        INSERT INTO dbo.[auftrag_reservierung_zuteilungen] (firma_id, reservierung_id, produkt_id, lagerort_id, menge, geaendert_am_utc)
        VALUES (@firma, @reservierung_id, @produkt, @ort, @menge, SYSUTCDATETIME());
        SET @offen = @offen - @menge;
        SET @zugeteilt = @zugeteilt + @menge;
    END
END
GO
-- SqlLagerReservierungRepository.AbgleichenAsync (AuftragsReservierungFormat.BaueAbgleich): gleicht die
-- Reservierungen des ganzen Belegs an seine Positionen an (je positions_schluessel eine Zeile; fehlende
-- Positionen werden mit "geloescht" inaktiv), teilt die offenen Mengen zu und protokolliert die
-- Aenderung. Ohne Aenderung: "unveraendert"; bleibt etwas ungedeckt: "fehlbestand". Wiederholung:
-- erste Antwort. Die Antwort ist das JSON, das LiesAbgleich liest.
CREATE OR ALTER PROCEDURE dbo.[AuftragReservierungAbgleichen]
    @auftrag NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @firma INT, @typ NVARCHAR(MAX), @nummer NVARCHAR(MAX), @beleg_id INT, @beleg_datum NVARCHAR(50), @aktiv BIT,
        @grund NVARCHAR(MAX), @vorgang UNIQUEIDENTIFIER, @ursache NVARCHAR(MAX), @benutzer UNIQUEIDENTIFIER,
        @benutzer_name NVARCHAR(MAX), @jetzt DATETIME2 = SYSUTCDATETIME(), @geaendert BIT = 0, @antwort NVARCHAR(MAX),
        @id INT = NULL, @index INT = NULL, @x DECIMAL(18,4);
    SELECT @firma = firma_id, @typ = beleg_typ, @nummer = beleg_nummer, @beleg_id = beleg_id, @beleg_datum = beleg_datum,
        @aktiv = ISNULL(aktiv, 0), @grund = ISNULL(inaktiv_grund, N''), @vorgang = vorgang_id, @ursache = ISNULL(ursache, N''),
        @benutzer = benutzer_id, @benutzer_name = ISNULL(benutzer_name, N'')
    FROM OPENJSON(@auftrag) WITH (firma_id INT, beleg_typ NVARCHAR(MAX), beleg_nummer NVARCHAR(MAX), beleg_id INT,
        beleg_datum NVARCHAR(50), aktiv BIT, inaktiv_grund NVARCHAR(MAX), vorgang_id UNIQUEIDENTIFIER, ursache NVARCHAR(MAX),
        benutzer_id UNIQUEIDENTIFIER, benutzer_name NVARCHAR(MAX));
    DECLARE @pos TABLE (schluessel NVARCHAR(450), position_index INT, produkt_id INT, menge_beleg DECIMAL(18,4),
        menge DECIMAL(18,4), lagerort_id INT, geliefert_start DECIMAL(18,4));
    INSERT INTO @pos
    SELECT schluessel, [index], produkt_id, menge_beleg, menge, lagerort_id, geliefert_start
    FROM OPENJSON(@auftrag, N'$.positionen') WITH (schluessel NVARCHAR(450), [index] INT, produkt_id INT,
        menge_beleg DECIMAL(18,4), menge DECIMAL(18,4), lagerort_id INT, geliefert_start DECIMAL(18,4));
    BEGIN TRANSACTION;
    SELECT @antwort = antwort FROM dbo.[lager_vorgaenge] WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma AND funktion = N'AuftragReservierungAbgleichen' AND vorgang_id = @vorgang;
    IF @@ROWCOUNT > 0
    BEGIN
        COMMIT TRANSACTION;
        SELECT @antwort;
        RETURN;
    END
    UPDATE a SET produkt_id = p.produkt_id, bestellt_menge = p.menge, menge_beleg = p.menge_beleg,
        lagerort_vorgabe_id = p.lagerort_id, aktiv = @aktiv, inaktiv_grund = @grund, position_index = p.position_index,
        beleg_id = ISNULL(@beleg_id, a.beleg_id), geaendert_am_utc = @jetzt
    FROM dbo.[auftrag_reservierungen] a WITH (UPDLOCK, HOLDLOCK)
    JOIN @pos p ON p.schluessel = a.positions_schluessel
    WHERE a.firma_id = @firma AND a.beleg_typ = @typ AND a.beleg_nummer = @nummer
      AND EXISTS (SELECT a.produkt_id, a.bestellt_menge, a.menge_beleg, a.lagerort_vorgabe_id, a.aktiv, a.inaktiv_grund, a.position_index
                  EXCEPT SELECT p.produkt_id, p.menge, p.menge_beleg, p.lagerort_id, @aktiv, @grund, p.position_index);
    IF @@ROWCOUNT > 0 SET @geaendert = 1;
    INSERT INTO dbo.[auftrag_reservierungen] (firma_id, beleg_id, beleg_typ, beleg_nummer, position_index, positions_schluessel,
        produkt_id, lagerort_vorgabe_id, menge_beleg, bestellt_menge, geliefert_menge, aktiv, inaktiv_grund, prioritaet_datum,
        erstellt_am_utc, geaendert_am_utc)
    SELECT @firma, @beleg_id, @typ, @nummer, p.position_index, p.schluessel, p.produkt_id, p.lagerort_id, p.menge_beleg, p.menge,
        ISNULL(p.geliefert_start, 0), @aktiv, @grund,
        ISNULL(CONVERT(DATETIME2, CONVERT(DATETIMEOFFSET, @beleg_datum)), @jetzt), @jetzt, @jetzt
    FROM @pos p
    WHERE NOT EXISTS (SELECT 1 FROM dbo.[auftrag_reservierungen] a
                      WHERE a.firma_id = @firma AND a.beleg_typ = @typ AND a.beleg_nummer = @nummer
                        AND a.positions_schluessel = p.schluessel);
    IF @@ROWCOUNT > 0 SET @geaendert = 1;
    -- Positionen, die der Beleg nicht mehr hat.
    UPDATE dbo.[auftrag_reservierungen] SET aktiv = 0, inaktiv_grund = N'geloescht', geaendert_am_utc = @jetzt
    WHERE firma_id = @firma AND beleg_typ = @typ AND beleg_nummer = @nummer
      AND (aktiv = 1 OR inaktiv_grund <> N'geloescht')
      AND positions_schluessel NOT IN (SELECT schluessel FROM @pos WHERE schluessel IS NOT NULL);
    IF @@ROWCOUNT > 0 SET @geaendert = 1;
    IF @geaendert = 1
    BEGIN
        WHILE 1 = 1
        BEGIN
            SELECT TOP 1 @id = id, @index = position_index FROM dbo.[auftrag_reservierungen]
            WHERE firma_id = @firma AND beleg_typ = @typ AND beleg_nummer = @nummer
              AND (@id IS NULL OR position_index > @index OR (position_index = @index AND id > @id))
            ORDER BY position_index, id;
            IF @@ROWCOUNT = 0 BREAK;
            EXEC dbo.[AuftragReservierungZuteilen] @id, @x OUTPUT;
        END
    END
    DECLARE @stand TABLE (id INT, schluessel NVARCHAR(MAX), produkt_id INT, position_index INT, menge_beleg DECIMAL(18,4),
        bestellt DECIMAL(18,4), geliefert DECIMAL(18,4), offen DECIMAL(18,4), reserviert DECIMAL(18,4), ungedeckt DECIMAL(18,4),
        aktiv BIT, inaktiv_grund NVARCHAR(MAX), lagerort_vorgabe_id INT);
    INSERT INTO @stand
    SELECT r.id, r.positions_schluessel, r.produkt_id, r.position_index, r.menge_beleg, r.bestellt_menge, r.geliefert_menge,
        CASE WHEN r.aktiv = 1 AND r.bestellt_menge - r.geliefert_menge > 0 THEN r.bestellt_menge - r.geliefert_menge ELSE 0 END,
        ISNULL(z.menge, 0),
        CASE WHEN r.aktiv = 1 AND r.bestellt_menge - r.geliefert_menge - ISNULL(z.menge, 0) > 0
             THEN r.bestellt_menge - r.geliefert_menge - ISNULL(z.menge, 0) ELSE 0 END,
        r.aktiv, r.inaktiv_grund, r.lagerort_vorgabe_id
    FROM dbo.[auftrag_reservierungen] r
    OUTER APPLY (SELECT SUM(menge) AS menge FROM dbo.[auftrag_reservierung_zuteilungen] WHERE reservierung_id = r.id) z
    WHERE r.firma_id = @firma AND r.beleg_typ = @typ AND r.beleg_nummer = @nummer;
    IF @geaendert = 1
        INSERT INTO dbo.[auftrag_reservierung_protokoll] (firma_id, reservierung_id, produkt_id, ereignis, menge, beleg_typ,
            beleg_nummer, positions_schluessel, ursache, detail, bezug_typ, bezug_nummer, vorgang_id, benutzer_id,
            benutzer_name, zeitpunkt_utc)
        SELECT @firma, s.id, s.produkt_id, CASE WHEN s.aktiv = 1 THEN 1 ELSE 2 END, s.reserviert, @typ, @nummer, s.schluessel,
            @ursache, ISNULL(s.inaktiv_grund, N''), N'', N'', @vorgang, @benutzer, @benutzer_name, @jetzt
        FROM @stand s ORDER BY s.position_index, s.id;
    SET @antwort = (SELECT
        CASE WHEN @geaendert = 0 THEN N'unveraendert'
             WHEN EXISTS (SELECT 1 FROM @stand s JOIN @pos p ON p.schluessel = s.schluessel WHERE s.ungedeckt > 0) THEN N'fehlbestand'
             ELSE N'ok' END AS status,
        JSON_QUERY(ISNULL((SELECT s.schluessel, s.produkt_id, s.position_index AS [index], s.menge_beleg, s.bestellt, s.geliefert,
                s.offen, s.reserviert, s.ungedeckt, s.aktiv, s.inaktiv_grund, s.lagerort_vorgabe_id,
                JSON_QUERY(ISNULL((SELECT z.lagerort_id, z.menge FROM dbo.[auftrag_reservierung_zuteilungen] z
                    WHERE z.reservierung_id = s.id ORDER BY z.lagerort_id FOR JSON PATH), N'[]')) AS zuteilungen
            FROM @stand s WHERE s.schluessel IN (SELECT schluessel FROM @pos)
            ORDER BY s.position_index, s.id FOR JSON PATH), N'[]')) AS positionen,
        JSON_QUERY(ISNULL((SELECT s.schluessel, N'fehlbestand' AS grund
            FROM @stand s WHERE s.schluessel IN (SELECT schluessel FROM @pos) AND s.ungedeckt > 0
            ORDER BY s.position_index, s.id FOR JSON PATH), N'[]')) AS uebergangen
        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER);
    INSERT INTO dbo.[lager_vorgaenge] (firma_id, funktion, vorgang_id, antwort)
    VALUES (@firma, N'AuftragReservierungAbgleichen', @vorgang, @antwort);
    COMMIT TRANSACTION;
    SELECT @antwort;
END
GO
-- SqlLagerReservierungRepository.AusgleichenAsync (AuftragsReservierungFormat.BaueAusgleich): teilt die
-- offenen Mengen der aktiven Reservierungen der Artikel neu zu, die aelteste Prioritaet zuerst, und
-- protokolliert jede geaenderte Reservierung mit dem Bezug. Liefert Status, Anzahl Artikel und
-- Aenderungen. Wiederholung: erste Antwort.
CREATE OR ALTER PROCEDURE dbo.[AuftragReservierungenAusgleichen]
    @auftrag NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @firma INT = CONVERT(INT, JSON_VALUE(@auftrag, N'$.firma_id')),
        @vorgang UNIQUEIDENTIFIER = CONVERT(UNIQUEIDENTIFIER, JSON_VALUE(@auftrag, N'$.vorgang_id')), @antwort NVARCHAR(MAX),
        @aenderungen INT = 0, @neu DECIMAL(18,4), @id INT, @vorher DECIMAL(18,4), @nr INT = 0;
    BEGIN TRANSACTION;
    SELECT @antwort = antwort FROM dbo.[lager_vorgaenge] WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma AND funktion = N'AuftragReservierungenAusgleichen' AND vorgang_id = @vorgang;
    IF @@ROWCOUNT > 0
    BEGIN
        COMMIT TRANSACTION;
        SELECT @antwort;
        RETURN;
    END
    DECLARE @vorher_liste TABLE (reservierung_id INT PRIMARY KEY, nr INT, menge DECIMAL(18,4));
    INSERT INTO @vorher_liste
    SELECT a.id, ROW_NUMBER() OVER (ORDER BY a.prioritaet_datum, a.id),
        ISNULL((SELECT SUM(z.menge) FROM dbo.[auftrag_reservierung_zuteilungen] z WHERE z.reservierung_id = a.id), 0)
    FROM dbo.[auftrag_reservierungen] a WITH (UPDLOCK, HOLDLOCK)
    WHERE a.firma_id = @firma AND a.produkt_id IN (SELECT CONVERT(INT, x.value) FROM OPENJSON(@auftrag, N'$.produkt_ids') x);
    DELETE FROM dbo.[auftrag_reservierung_zuteilungen] WHERE reservierung_id IN (SELECT reservierung_id FROM @vorher_liste);
    WHILE 1 = 1
    BEGIN
        SET @nr = @nr + 1;
        SELECT @id = v.reservierung_id, @vorher = v.menge FROM @vorher_liste v WHERE v.nr = @nr;
        IF @@ROWCOUNT = 0 BREAK;
        EXEC dbo.[AuftragReservierungZuteilen] @id, @neu OUTPUT;
        IF @neu = @vorher CONTINUE;
        SET @aenderungen = @aenderungen + 1;
        INSERT INTO dbo.[auftrag_reservierung_protokoll] (firma_id, reservierung_id, produkt_id, ereignis, menge, beleg_typ,
            beleg_nummer, positions_schluessel, ursache, detail, bezug_typ, bezug_nummer, vorgang_id, benutzer_id,
            benutzer_name, zeitpunkt_utc)
        SELECT @firma, a.id, a.produkt_id, CASE WHEN @neu > @vorher THEN 1 ELSE 2 END, ABS(@neu - @vorher), a.beleg_typ,
            a.beleg_nummer, a.positions_schluessel, ISNULL(JSON_VALUE(@auftrag, N'$.ursache'), N''), N'',
            ISNULL(JSON_VALUE(@auftrag, N'$.bezug_typ'), N''), ISNULL(JSON_VALUE(@auftrag, N'$.bezug_nummer'), N''), @vorgang,
            CONVERT(UNIQUEIDENTIFIER, JSON_VALUE(@auftrag, N'$.benutzer_id')), ISNULL(JSON_VALUE(@auftrag, N'$.benutzer_name'), N''),
            SYSUTCDATETIME()
        FROM dbo.[auftrag_reservierungen] a WHERE a.id = @id;
    END
    SET @antwort = (SELECT CASE WHEN @aenderungen = 0 THEN N'unveraendert' ELSE N'ok' END AS status,
        (SELECT COUNT(*) FROM OPENJSON(@auftrag, N'$.produkt_ids')) AS produkte, @aenderungen AS aenderungen
        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER);
    INSERT INTO dbo.[lager_vorgaenge] (firma_id, funktion, vorgang_id, antwort)
    VALUES (@firma, N'AuftragReservierungenAusgleichen', @vorgang, @antwort);
    COMMIT TRANSACTION;
    SELECT @antwort;
END
GO
-- SqlLagerRepository.BucheInventurdifferenzenAsync (InventurBuchungsFormat): je Korrektur muss der Bestand
-- am Lagerort noch dem Soll entsprechen und darf nicht negativ werden; dann Bestand korrigieren, Bewegung
-- (Typ 3, mit Inventur und Position) schreiben und die Position als gebucht markieren, deren Ist sich
-- nicht geaendert haben darf. Der Kopf wird in derselben Transaktion abgeschlossen (Status 2). Jede
-- Abweichung bricht alles ab. Ein schon abgeschlossener Kopf liefert seine Buchungen.
CREATE OR ALTER PROCEDURE dbo.[InventurAbschliessenAtomar]
    @auftrag NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @firma INT = CONVERT(INT, JSON_VALUE(@auftrag, N'$.firma_id')),
        @inventur INT = CONVERT(INT, JSON_VALUE(@auftrag, N'$.inventur_id')),
        @ort INT = CONVERT(INT, JSON_VALUE(@auftrag, N'$.lagerort_id')),
        @benutzer UNIQUEIDENTIFIER = CONVERT(UNIQUEIDENTIFIER, JSON_VALUE(@auftrag, N'$.benutzer_id')),
        @zeit DATETIME2 = ISNULL(CONVERT(DATETIME2, CONVERT(DATETIMEOFFSET, JSON_VALUE(@auftrag, N'$.zeitpunkt'))), SYSUTCDATETIME()),
        @status INT, @nr INT = -1, @position INT, @produkt INT, @soll INT, @ist INT, @delta INT, @notiz NVARCHAR(MAX),
        @ek DECIMAL(18,4), @alt INT, @x INT, @bewegung INT, @meldung NVARCHAR(2048), @gebucht NVARCHAR(MAX);
    DECLARE @zeilen TABLE (nr INT IDENTITY(1,1), PositionId INT, ProduktId INT, LagerortId INT, BestandVorher INT,
        BestandNachher INT, Delta INT, BewegungId INT);
    BEGIN TRANSACTION;
    SELECT @status = status FROM dbo.[lagerplatz_inventuren] WITH (UPDLOCK, HOLDLOCK) WHERE id = @inventur AND firma_id = @firma;
    IF @@ROWCOUNT = 0
    BEGIN
        SET @meldung = N'Die Inventur #' + CONVERT(NVARCHAR(20), @inventur) + N' gibt es nicht.';
        THROW 52554, @meldung, 1;
    END
    IF @status = 3
    BEGIN
        SET @meldung = N'Die Inventur #' + CONVERT(NVARCHAR(20), @inventur) + N' ist storniert.';
        THROW 52554, @meldung, 1;
    END
    IF @status = 2
        INSERT INTO @zeilen (PositionId, ProduktId, LagerortId, BestandVorher, BestandNachher, Delta, BewegungId)
        SELECT b.inventur_position_id, b.produkt_id, COALESCE(b.lagerort_nach_id, b.lagerort_von_id), b.bestand_vorher,
            b.bestand_nachher, b.menge_delta, b.id
        FROM dbo.[lagerbewegungen] b
        WHERE b.firma_id = @firma AND b.inventur_id = @inventur AND b.bewegung_typ = 3 ORDER BY b.id;
    ELSE
    BEGIN
        WHILE 1 = 1
        BEGIN
            SELECT TOP 1 @nr = CONVERT(INT, k.[key]), @position = c.position_id, @produkt = c.produkt_id, @soll = c.soll,
                @ist = c.ist, @delta = c.delta, @notiz = c.notiz, @ek = c.ek
            FROM OPENJSON(@auftrag, N'$.korrekturen') k
            CROSS APPLY OPENJSON(k.value) WITH (position_id INT, produkt_id INT, soll INT, ist INT, delta INT,
                notiz NVARCHAR(MAX), ek DECIMAL(18,4)) c
            WHERE CONVERT(INT, k.[key]) > @nr ORDER BY CONVERT(INT, k.[key]);
            IF @@ROWCOUNT = 0 BREAK;
            SET @alt = NULL;
            SELECT TOP 1 @alt = ISNULL(bestand_menge, 0) FROM dbo.[lagerbestaende] WITH (UPDLOCK, HOLDLOCK)
            WHERE firma_id = @firma AND produkt_id = @produkt AND lagerort_id = @ort ORDER BY id;
            SET @alt = ISNULL(@alt, 0);
            IF @alt <> @soll
            BEGIN
                SET @meldung = N'Der Bestand von Artikel #' + CONVERT(NVARCHAR(20), @produkt) + N' hat sich seit der Zählung geändert (Soll '
                    + CONVERT(NVARCHAR(20), @soll) + N', jetzt ' + CONVERT(NVARCHAR(20), @alt) + N'). Bitte nachzählen.';
                THROW 52554, @meldung, 1;
            END
            EXEC dbo.[LagerBestandAendern] @firma, @produkt, @ort, @delta, @benutzer, @alt OUTPUT, @x OUTPUT;
            INSERT INTO dbo.[lagerbewegungen] (firma_id, produkt_id, lagerort_von_id, lagerort_nach_id, menge_delta, bewegung_typ,
                datum, referenz, notiz, user_id, bestand_vorher, bestand_nachher, inventur_id, inventur_position_id)
            VALUES (@firma, @produkt, CASE WHEN @delta < 0 THEN @ort END, CASE WHEN @delta > 0 THEN @ort END, @delta, 3, @zeit,
                ISNULL(JSON_VALUE(@auftrag, N'$.inventur_nummer'), N''), ISNULL(@notiz, N''), @benutzer, @alt, @alt + @delta,
                @inventur, @position);
            SET @bewegung = SCOPE_IDENTITY();
            UPDATE dbo.[inventur_positionen] SET bestand_korrigiert = 1, korrigiert_am = @zeit, gebuchte_differenz = @delta,
                ek_netto_gebucht = ISNULL(@ek, ek_netto_gebucht)
            WHERE id = @position AND firma_id = @firma AND ISNULL(bestand_korrigiert, 0) = 0 AND ist_menge = @ist;
            IF @@ROWCOUNT = 0
            BEGIN
                SET @meldung = N'Die Zählung der Position #' + CONVERT(NVARCHAR(20), @position) + N' (Ist '
                    + ISNULL(CONVERT(NVARCHAR(20), @ist), N'') + N') hat sich inzwischen geändert oder wurde bereits gebucht. Bitte die Inventur neu laden.';
                THROW 52554, @meldung, 1;
            END
            INSERT INTO @zeilen (PositionId, ProduktId, LagerortId, BestandVorher, BestandNachher, Delta, BewegungId)
            VALUES (@position, @produkt, @ort, @alt, @alt + @delta, @delta, @bewegung);
        END
        UPDATE dbo.[lagerplatz_inventuren] SET status = 2, abgeschlossen_am = @zeit, abgeschlossen_von = @benutzer,
            abgeschlossen_von_name = ISNULL(JSON_VALUE(@auftrag, N'$.benutzer_name'), N''), abschluss_fehler = NULL
        WHERE id = @inventur;
    END
    COMMIT TRANSACTION;
    SET @gebucht = ISNULL((SELECT PositionId, ProduktId, LagerortId, BestandVorher, BestandNachher, Delta, BewegungId
        FROM @zeilen ORDER BY nr FOR JSON PATH), N'[]');
    SELECT (SELECT CONVERT(BIT, 1) AS Erfolgreich, CONVERT(BIT, 1) AS WarAtomar, CONVERT(BIT, 1) AS KopfAtomarAbgeschlossen,
        JSON_QUERY(@gebucht) AS Gebucht FOR JSON PATH, WITHOUT_ARRAY_WRAPPER);
END
GO
-- SqlEinkaufBestellungRepository.BucheWareneingangAtomarAsync (EinkaufWareneingangsFormat): ein
-- Eingangsbeleg einer bestellten Bestellung. Je Zeile waechst die gelieferte Menge der Position (mehr als
-- offen nur mit bestaetigter Ueberlieferung) und ein Artikel wird mit der auf ganze Lagereinheiten
-- gerundeten Menge am Lagerort eingebucht (Typ 0). Danach ist die Bestellung geliefert (3), wenn nichts
-- mehr offen ist, sonst teilweise geliefert (2); die Version steigt. Liefert Status, gelieferte Mengen je
-- Position und das Lieferdatum. Wiederholung: erste Antwort. Ablehnungen tragen 52560 bis 52565 (der
-- Aufrufer reicht ihre Meldung weiter).
CREATE OR ALTER PROCEDURE dbo.[EinkaufWareneingangAtomar]
    @auftrag NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @firma INT = CONVERT(INT, JSON_VALUE(@auftrag, N'$.firma_id')),
        @bestellung INT = CONVERT(INT, JSON_VALUE(@auftrag, N'$.bestellung_id')),
        @vorgang UNIQUEIDENTIFIER = CONVERT(UNIQUEIDENTIFIER, JSON_VALUE(@auftrag, N'$.vorgang_id')),
        @benutzer NVARCHAR(100) = JSON_VALUE(@auftrag, N'$.benutzer_id'),
        @ueberlieferung BIT = ISNULL(CONVERT(BIT, JSON_VALUE(@auftrag, N'$.ueberlieferung')), 0),
        @datum DATETIME2 = ISNULL(CONVERT(DATETIME2, CONVERT(DATETIMEOFFSET, JSON_VALUE(@auftrag, N'$.datum'))), SYSUTCDATETIME()),
        @antwort NVARCHAR(MAX), @status INT, @bestellnr NVARCHAR(MAX), @nr INT = -1, @position INT, @menge DECIMAL(18,4),
        @ort INT, @charge NVARCHAR(MAX), @seriennummer NVARCHAR(MAX), @mhd NVARCHAR(50), @produkt INT, @offen DECIMAL(18,4),
        @lagermenge INT, @vorher INT, @nachher INT, @meldung NVARCHAR(2048);
    BEGIN TRANSACTION;
    SELECT @antwort = antwort FROM dbo.[lager_vorgaenge] WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma AND funktion = N'EinkaufWareneingangAtomar' AND vorgang_id = @vorgang;
    IF @@ROWCOUNT > 0
    BEGIN
        COMMIT TRANSACTION;
        SELECT @antwort;
        RETURN;
    END
    SELECT @status = [Status], @bestellnr = BestellNr FROM dbo.[EinkaufBestellungen] WITH (UPDLOCK, HOLDLOCK)
    WHERE Id = @bestellung AND firma_id = @firma;
    IF @@ROWCOUNT = 0
        THROW 52560, N'nicht_gefunden', 1;
    IF ISNULL(@status, 0) IN (0, 4, 5)
        THROW 52561, N'Wareneingang: die Bestellung ist nicht bestellt.', 1;
    WHILE 1 = 1
    BEGIN
        SELECT TOP 1 @nr = CONVERT(INT, k.[key]), @position = z.position_id, @menge = z.menge, @ort = z.lagerort_id,
            @charge = z.charge, @seriennummer = z.seriennummer, @mhd = z.mhd
        FROM OPENJSON(@auftrag, N'$.zeilen') k
        CROSS APPLY OPENJSON(k.value) WITH (position_id INT, menge DECIMAL(18,4), lagerort_id INT, charge NVARCHAR(MAX),
            seriennummer NVARCHAR(MAX), mhd NVARCHAR(50)) z
        WHERE CONVERT(INT, k.[key]) > @nr ORDER BY CONVERT(INT, k.[key]);
        IF @@ROWCOUNT = 0 BREAK;
        SET @produkt = NULL;
        SELECT @produkt = ISNULL(ProduktId, 0),
            @offen = ISNULL(Menge, 0) - ISNULL(GelieferteMenge, 0) - ISNULL(StornierteMenge, 0)
        FROM dbo.[EinkaufBestellPositionen] WITH (UPDLOCK, HOLDLOCK)
        WHERE Id = @position AND BestellungId = @bestellung AND firma_id = @firma;
        IF @produkt IS NULL
        BEGIN
            SET @meldung = N'Wareneingang: Position ' + CONVERT(NVARCHAR(20), @position) + N' gehört nicht zur Bestellung.';
            THROW 52562, @meldung, 1;
        END
        IF @menge > @offen AND @ueberlieferung = 0
        BEGIN
            SET @meldung = N'Wareneingang: Position ' + CONVERT(NVARCHAR(20), @position) + N' würde überliefert.';
            THROW 52563, @meldung, 1;
        END
        UPDATE dbo.[EinkaufBestellPositionen] SET GelieferteMenge = ISNULL(GelieferteMenge, 0) + @menge WHERE Id = @position;
        SET @lagermenge = CONVERT(INT, ROUND(@menge, 0));
        IF @produkt > 0 AND @lagermenge > 0
        BEGIN
            EXEC dbo.[LagerBestandAendern] @firma, @produkt, @ort, @lagermenge, @benutzer, @vorher OUTPUT, @nachher OUTPUT;
            INSERT INTO dbo.[lagerbewegungen] (firma_id, produkt_id, lagerort_nach_id, menge_delta, bewegung_typ, datum, referenz,
                notiz, user_id, charge, seriennummer, mhd, bestand_vorher, bestand_nachher)
            VALUES (@firma, @produkt, @ort, @lagermenge, 0, @datum, ISNULL(@bestellnr, N''),
                N'Wareneingang Bestellung ' + ISNULL(@bestellnr, CONVERT(NVARCHAR(20), @bestellung)), @benutzer, @charge,
                @seriennummer, CONVERT(DATETIME2, CONVERT(DATETIMEOFFSET, @mhd)), @vorher, @nachher);
        END
    END
    SET @status = CASE WHEN EXISTS (SELECT 1 FROM dbo.[EinkaufBestellPositionen]
                                    WHERE BestellungId = @bestellung AND firma_id = @firma
                                      AND ISNULL(GelieferteMenge, 0) + ISNULL(StornierteMenge, 0) < ISNULL(Menge, 0))
                       THEN 2 ELSE 3 END;
    UPDATE dbo.[EinkaufBestellungen] SET [Status] = @status,
        LieferdatumIst = CASE WHEN @status = 3 THEN @datum ELSE LieferdatumIst END,
        [version] = ISNULL([version], 0) + 1, GeaendertAm = SYSUTCDATETIME(), GeaendertVon = @benutzer
    WHERE Id = @bestellung;
    SET @antwort = (SELECT @status AS status, x.LieferdatumIst AS lieferdatum_ist,
        JSON_QUERY(ISNULL((SELECT y.Id AS id, ISNULL(y.GelieferteMenge, 0) AS geliefert FROM dbo.[EinkaufBestellPositionen] y
            WHERE y.BestellungId = @bestellung AND y.firma_id = @firma ORDER BY y.Id FOR JSON PATH), N'[]')) AS positionen
        FROM dbo.[EinkaufBestellungen] x WHERE x.Id = @bestellung FOR JSON PATH, WITHOUT_ARRAY_WRAPPER);
    INSERT INTO dbo.[lager_vorgaenge] (firma_id, funktion, vorgang_id, antwort)
    VALUES (@firma, N'EinkaufWareneingangAtomar', @vorgang, @antwort);
    COMMIT TRANSACTION;
    SELECT @antwort;
END
GO
