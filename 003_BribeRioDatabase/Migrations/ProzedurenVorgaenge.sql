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
