-- Gespeicherte Prozeduren des Eingangs (SqlEingangRepository; Zwilling: die eingang_*-Funktionen in
-- supabase/schema.sql). Jede Schreibprozedur erhaelt Firma, Request-ID, Payload-Hash und Operationstyp:
-- dieselbe Request-ID mit demselben Hash liefert das Zielobjekt des ersten Laufs, ein anderer Hash wird
-- abgewiesen. Eine veraltete Row-Version und eine nicht freigegebene oder nicht werkstattbereite Position
-- melden Nummern, die SqlEingangRepository.IstConcurrencyFehler fuehrt (51337, 51340, 51343-51346); die
-- uebrigen Regelverstoesse melden 51350-51360 und erreichen den Aufrufer als SqlException.
-- Ausgefuehrte Operationen (Schluessel: Firma und Request-ID)
IF OBJECT_ID(N'dbo.eingang_operationen', N'U') IS NULL
    CREATE TABLE dbo.[eingang_operationen] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [request_id] UNIQUEIDENTIFIER NOT NULL,
        [operation_typ] INT NOT NULL,
        [ziel_objekt_typ] INT NOT NULL,
        [ziel_objekt_id] INT NOT NULL,
        [payload_hash] NVARCHAR(MAX) NOT NULL,
        [erstellt_von_mitarbeiter_id] INT NULL,
        [erstellt_am_utc] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
        CONSTRAINT [UQ_eingang_operationen_firma_request] UNIQUE ([firma_id], [request_id]));
GO
-- Zielobjekt einer bereits ausgefuehrten Request-ID, NULL fuer eine neue.
CREATE OR ALTER PROCEDURE dbo.EingangWiederholung
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @ziel_objekt_id INT OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @hash NVARCHAR(MAX), @typ INT;
    SET @ziel_objekt_id = NULL;
    SELECT @ziel_objekt_id = ziel_objekt_id, @hash = payload_hash, @typ = operation_typ
    FROM dbo.eingang_operationen WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma_id AND request_id = @request_id;
    IF @ziel_objekt_id IS NOT NULL AND (@hash <> @payload_hash OR @typ <> @operation_typ)
        THROW 51350, N'Die Request-ID wurde bereits mit anderen Eingangsdaten verwendet.', 1;
END
GO
-- Vermerkt die ausgefuehrte Operation und schreibt ihre Historienzeile.
CREATE OR ALTER PROCEDURE dbo.EingangVermerken
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @objekt_typ INT,
    @objekt_id INT,
    @ereignis INT,
    @mitarbeiter_id INT,
    @alter_wert NVARCHAR(MAX) = N'',
    @neuer_wert NVARCHAR(MAX) = N'',
    @notiz NVARCHAR(MAX) = N''
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.eingang_operationen (firma_id, request_id, operation_typ, ziel_objekt_typ, ziel_objekt_id,
        payload_hash, erstellt_von_mitarbeiter_id)
    VALUES (@firma_id, @request_id, @operation_typ, @objekt_typ, @objekt_id, @payload_hash, @mitarbeiter_id);
    DECLARE @operation_id INT = SCOPE_IDENTITY();
    INSERT INTO dbo.eingang_historie (firma_id, objekt_typ, objekt_id, ereignis, alter_wert, neuer_wert, quelle, notiz,
        eingang_operation_id, request_id, erstellt_von_mitarbeiter_id, erstellt_am_utc)
    VALUES (@firma_id, @objekt_typ, @objekt_id, @ereignis, ISNULL(@alter_wert, N''), ISNULL(@neuer_wert, N''), N'',
        ISNULL(@notiz, N''), @operation_id, @request_id, @mitarbeiter_id, SYSUTCDATETIME());
END
GO
-- Der Eingangsvorgang, gegen die erwartete Row-Version geprueft; @status liefert seinen Status.
CREATE OR ALTER PROCEDURE dbo.EingangVorgangPruefen
    @firma_id INT,
    @eingangsvorgang_id INT,
    @erwartete_row_version BIGINT,
    @status INT OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @row_version BIGINT, @meldung NVARCHAR(2048);
    SELECT @row_version = row_version, @status = status
    FROM dbo.eingangsvorgaenge WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma_id AND id = @eingangsvorgang_id;
    IF @@ROWCOUNT = 0
        THROW 51351, N'Der Eingangsvorgang wurde nicht gefunden.', 1;
    IF @row_version <> @erwartete_row_version
    BEGIN
        SET @meldung = CONCAT(N'Row-Version des Eingangsvorgangs ', @eingangsvorgang_id, N' ist veraltet.');
        THROW 51343, @meldung, 1;
    END
END
GO
-- Die Position, gesperrt solange ihr Eingang storniert ist, gegen die erwartete Row-Version geprueft.
CREATE OR ALTER PROCEDURE dbo.EingangPositionPruefen
    @firma_id INT,
    @eingangsposition_id INT,
    @erwartete_row_version BIGINT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @row_version BIGINT, @vorgang_id INT, @meldung NVARCHAR(2048);
    SELECT @row_version = row_version, @vorgang_id = eingangsvorgang_id
    FROM dbo.eingangspositionen WITH (UPDLOCK, HOLDLOCK)
    WHERE firma_id = @firma_id AND id = @eingangsposition_id;
    IF @@ROWCOUNT = 0
        THROW 51352, N'Die Eingangsposition wurde nicht gefunden.', 1;
    IF EXISTS (SELECT 1 FROM dbo.eingangsvorgaenge WHERE firma_id = @firma_id AND id = @vorgang_id AND status = 90)
        THROW 51353, N'Der Eingangsvorgang ist storniert; seine Positionen sind gesperrt.', 1;
    IF @row_version <> @erwartete_row_version
    BEGIN
        SET @meldung = CONCAT(N'Row-Version der Eingangsposition ', @eingangsposition_id, N' ist veraltet.');
        THROW 51344, @meldung, 1;
    END
END
GO
CREATE OR ALTER PROCEDURE dbo.EingangServiceanfrageCreate
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @payload_json NVARCHAR(MAX),
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT;
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        INSERT INTO dbo.serviceanfragen (firma_id, kunde_id, ansprechpartner_id, maschine_id, reparatur_id,
            quelle_dokument_id, quelle_dokument_position_id, betreff, beschreibung, naechster_schritt, status, prioritaet,
            verantwortlicher_mitarbeiter_id, verantwortliche_abteilung_id, faellig_am_utc, fester_termin_am_utc, wartegrund,
            wartegrund_code, wiedervorlage_am_utc, abschlussgrund, abschlussgrund_code, automatisches_schliessen_gesperrt,
            erstellt_am_utc, geaendert_am_utc, row_version)
        SELECT @firma_id, j.kunde_id, j.ansprechpartner_id, j.maschine_id, j.reparatur_id,
            j.quelle_dokument_id, j.quelle_dokument_position_id, j.betreff, j.beschreibung, j.naechster_schritt, j.status,
            j.prioritaet, j.verantwortlicher_mitarbeiter_id, j.verantwortliche_abteilung_id, j.faellig_am_utc,
            j.fester_termin_am_utc, j.wartegrund, j.wartegrund_code, j.wiedervorlage_am_utc, j.abschlussgrund,
            j.abschlussgrund_code, j.automatisches_schliessen_gesperrt, SYSUTCDATETIME(), SYSUTCDATETIME(), 1
        FROM OPENJSON(@payload_json) WITH (
            kunde_id INT, ansprechpartner_id INT, maschine_id INT, reparatur_id INT, quelle_dokument_id INT,
            quelle_dokument_position_id NVARCHAR(MAX), betreff NVARCHAR(MAX), beschreibung NVARCHAR(MAX),
            naechster_schritt NVARCHAR(MAX), status INT, prioritaet INT, verantwortlicher_mitarbeiter_id INT,
            verantwortliche_abteilung_id INT, faellig_am_utc DATETIMEOFFSET, fester_termin_am_utc DATETIMEOFFSET,
            wartegrund NVARCHAR(MAX), wartegrund_code INT, wiedervorlage_am_utc DATETIMEOFFSET,
            abschlussgrund NVARCHAR(MAX), abschlussgrund_code INT, automatisches_schliessen_gesperrt BIT) j;
        SET @id = SCOPE_IDENTITY();
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 0, @id, 0,
            @erstellt_von_mitarbeiter_id;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.serviceanfragen WHERE firma_id = @firma_id AND id = @id;
END
GO
CREATE OR ALTER PROCEDURE dbo.EingangServiceanfrageUpdate
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @serviceanfrage_id INT,
    @erwartete_row_version BIGINT,
    @payload_json NVARCHAR(MAX),
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT, @meldung NVARCHAR(2048);
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        UPDATE s SET kunde_id = j.kunde_id, ansprechpartner_id = j.ansprechpartner_id, maschine_id = j.maschine_id,
            reparatur_id = j.reparatur_id, quelle_dokument_id = j.quelle_dokument_id,
            quelle_dokument_position_id = j.quelle_dokument_position_id, betreff = j.betreff,
            beschreibung = j.beschreibung, naechster_schritt = j.naechster_schritt, status = j.status,
            prioritaet = j.prioritaet, verantwortlicher_mitarbeiter_id = j.verantwortlicher_mitarbeiter_id,
            verantwortliche_abteilung_id = j.verantwortliche_abteilung_id, faellig_am_utc = j.faellig_am_utc,
            fester_termin_am_utc = j.fester_termin_am_utc, wartegrund = j.wartegrund,
            wartegrund_code = j.wartegrund_code, wiedervorlage_am_utc = j.wiedervorlage_am_utc,
            abschlussgrund = j.abschlussgrund, abschlussgrund_code = j.abschlussgrund_code,
            automatisches_schliessen_gesperrt = j.automatisches_schliessen_gesperrt,
            row_version = s.row_version + 1, geaendert_am_utc = SYSUTCDATETIME()
        FROM dbo.serviceanfragen s
        CROSS JOIN OPENJSON(@payload_json) WITH (
            kunde_id INT, ansprechpartner_id INT, maschine_id INT, reparatur_id INT, quelle_dokument_id INT,
            quelle_dokument_position_id NVARCHAR(MAX), betreff NVARCHAR(MAX), beschreibung NVARCHAR(MAX),
            naechster_schritt NVARCHAR(MAX), status INT, prioritaet INT, verantwortlicher_mitarbeiter_id INT,
            verantwortliche_abteilung_id INT, faellig_am_utc DATETIMEOFFSET, fester_termin_am_utc DATETIMEOFFSET,
            wartegrund NVARCHAR(MAX), wartegrund_code INT, wiedervorlage_am_utc DATETIMEOFFSET,
            abschlussgrund NVARCHAR(MAX), abschlussgrund_code INT, automatisches_schliessen_gesperrt BIT) j
        WHERE s.firma_id = @firma_id AND s.id = @serviceanfrage_id AND s.row_version = @erwartete_row_version;
        IF @@ROWCOUNT = 0
        BEGIN
            SET @meldung = CONCAT(N'Row-Version der Serviceanfrage ', @serviceanfrage_id, N' ist veraltet.');
            THROW 51337, @meldung, 1;
        END
        SET @id = @serviceanfrage_id;
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 0, @id, 10,
            @erstellt_von_mitarbeiter_id;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.serviceanfragen WHERE firma_id = @firma_id AND id = @id;
END
GO
CREATE OR ALTER PROCEDURE dbo.EingangErwartungCreate
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @payload_json NVARCHAR(MAX),
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT;
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        INSERT INTO dbo.eingangserwartungen (firma_id, serviceanfrage_id, reparatur_id, kunde_id, produkt_id, maschine_id,
            quelle_typ, quelle_dokument_id, quelle_dokument_position_id, rma_nummer, referenz_nummer, erwartete_bezeichnung,
            einheit, erwartete_seriennummern, erwartetes_zubehoer, absender, versanddienstleister, sendungsnummer,
            versandt_am_utc, voraussichtlicher_eingang_am_utc, gueltig_bis_am_utc, erwartete_packstuecke, erwartete_menge,
            eingetroffene_menge, status, erstellt_am_utc, geaendert_am_utc, row_version)
        SELECT @firma_id, j.serviceanfrage_id, j.reparatur_id, j.kunde_id, j.produkt_id, j.maschine_id,
            j.quelle_typ, j.quelle_dokument_id, j.quelle_dokument_position_id, j.rma_nummer, j.referenz_nummer,
            j.erwartete_bezeichnung, j.einheit, j.erwartete_seriennummern, j.erwartetes_zubehoer, j.absender,
            j.versanddienstleister, j.sendungsnummer, j.versandt_am_utc, j.voraussichtlicher_eingang_am_utc,
            j.gueltig_bis_am_utc, j.erwartete_packstuecke, j.erwartete_menge, j.eingetroffene_menge, j.status,
            SYSUTCDATETIME(), SYSUTCDATETIME(), 1
        FROM OPENJSON(@payload_json) WITH (
            serviceanfrage_id INT, reparatur_id INT, kunde_id INT, produkt_id INT, maschine_id INT, quelle_typ INT,
            quelle_dokument_id INT, quelle_dokument_position_id NVARCHAR(MAX), rma_nummer NVARCHAR(MAX),
            referenz_nummer NVARCHAR(MAX), erwartete_bezeichnung NVARCHAR(MAX), einheit NVARCHAR(MAX),
            erwartete_seriennummern NVARCHAR(MAX), erwartetes_zubehoer NVARCHAR(MAX), absender NVARCHAR(MAX),
            versanddienstleister NVARCHAR(MAX), sendungsnummer NVARCHAR(MAX), versandt_am_utc DATETIMEOFFSET,
            voraussichtlicher_eingang_am_utc DATETIMEOFFSET, gueltig_bis_am_utc DATETIMEOFFSET,
            erwartete_packstuecke DECIMAL(18,2), erwartete_menge DECIMAL(18,2), eingetroffene_menge DECIMAL(18,2),
            status INT) j;
        SET @id = SCOPE_IDENTITY();
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 10, @id, 0,
            @erstellt_von_mitarbeiter_id;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.eingangserwartungen WHERE firma_id = @firma_id AND id = @id;
END
GO
CREATE OR ALTER PROCEDURE dbo.EingangErwartungUpdate
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @eingangserwartung_id INT,
    @erwartete_row_version BIGINT,
    @payload_json NVARCHAR(MAX),
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT, @meldung NVARCHAR(2048);
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        UPDATE e SET serviceanfrage_id = j.serviceanfrage_id, reparatur_id = j.reparatur_id, kunde_id = j.kunde_id,
            produkt_id = j.produkt_id, maschine_id = j.maschine_id, quelle_typ = j.quelle_typ,
            quelle_dokument_id = j.quelle_dokument_id, quelle_dokument_position_id = j.quelle_dokument_position_id,
            rma_nummer = j.rma_nummer, referenz_nummer = j.referenz_nummer, erwartete_bezeichnung = j.erwartete_bezeichnung,
            einheit = j.einheit, erwartete_seriennummern = j.erwartete_seriennummern,
            erwartetes_zubehoer = j.erwartetes_zubehoer, absender = j.absender,
            versanddienstleister = j.versanddienstleister, sendungsnummer = j.sendungsnummer,
            versandt_am_utc = j.versandt_am_utc, voraussichtlicher_eingang_am_utc = j.voraussichtlicher_eingang_am_utc,
            gueltig_bis_am_utc = j.gueltig_bis_am_utc, erwartete_packstuecke = j.erwartete_packstuecke,
            erwartete_menge = j.erwartete_menge, status = j.status,
            row_version = e.row_version + 1, geaendert_am_utc = SYSUTCDATETIME()
        FROM dbo.eingangserwartungen e
        CROSS JOIN OPENJSON(@payload_json) WITH (
            serviceanfrage_id INT, reparatur_id INT, kunde_id INT, produkt_id INT, maschine_id INT, quelle_typ INT,
            quelle_dokument_id INT, quelle_dokument_position_id NVARCHAR(MAX), rma_nummer NVARCHAR(MAX),
            referenz_nummer NVARCHAR(MAX), erwartete_bezeichnung NVARCHAR(MAX), einheit NVARCHAR(MAX),
            erwartete_seriennummern NVARCHAR(MAX), erwartetes_zubehoer NVARCHAR(MAX), absender NVARCHAR(MAX),
            versanddienstleister NVARCHAR(MAX), sendungsnummer NVARCHAR(MAX), versandt_am_utc DATETIMEOFFSET,
            voraussichtlicher_eingang_am_utc DATETIMEOFFSET, gueltig_bis_am_utc DATETIMEOFFSET,
            erwartete_packstuecke DECIMAL(18,2), erwartete_menge DECIMAL(18,2), status INT) j
        WHERE e.firma_id = @firma_id AND e.id = @eingangserwartung_id AND e.row_version = @erwartete_row_version;
        IF @@ROWCOUNT = 0
        BEGIN
            SET @meldung = CONCAT(N'Row-Version der Eingangserwartung ', @eingangserwartung_id, N' ist veraltet.');
            THROW 51340, @meldung, 1;
        END
        SET @id = @eingangserwartung_id;
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 10, @id, 10,
            @erstellt_von_mitarbeiter_id;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.eingangserwartungen WHERE firma_id = @firma_id AND id = @id;
END
GO
-- Legt den Eingang und seine Positionen an; die Eingangsnummer ist seine Id. Eine Position einer Erwartung
-- zaehlt ihre Menge zur eingetroffenen Menge der Erwartung (teilweise / vollstaendig eingetroffen).
CREATE OR ALTER PROCEDURE dbo.EingangCreateIdempotent
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @payload_json NVARCHAR(MAX),
    @positionen_json NVARCHAR(MAX),
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT;
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        INSERT INTO dbo.eingangsvorgaenge (firma_id, eingangs_nr, eingang_am_utc, angenommen_von_mitarbeiter_id, absender,
            versanddienstleister, sendungsnummer, tatsaechliche_packstuecke, verpackungszustand, eingangsort,
            aktueller_ablageort, status, kunde_id, ansprechpartner_id, notiz, mb_nummer, erstellt_am_utc,
            geaendert_am_utc, row_version)
        SELECT @firma_id, N'', j.eingang_am_utc, j.angenommen_von_mitarbeiter_id, j.absender, j.versanddienstleister,
            j.sendungsnummer, j.tatsaechliche_packstuecke, j.verpackungszustand, j.eingangsort, j.aktueller_ablageort,
            j.status, j.kunde_id, j.ansprechpartner_id, j.notiz, j.mb_nummer, SYSUTCDATETIME(), SYSUTCDATETIME(), 1
        FROM OPENJSON(@payload_json) WITH (
            eingang_am_utc DATETIMEOFFSET, angenommen_von_mitarbeiter_id INT, absender NVARCHAR(MAX),
            versanddienstleister NVARCHAR(MAX), sendungsnummer NVARCHAR(MAX), tatsaechliche_packstuecke DECIMAL(18,2),
            verpackungszustand NVARCHAR(MAX), eingangsort NVARCHAR(MAX), aktueller_ablageort NVARCHAR(MAX), status INT,
            kunde_id INT, ansprechpartner_id INT, notiz NVARCHAR(MAX), mb_nummer NVARCHAR(MAX)) j;
        SET @id = SCOPE_IDENTITY();
        UPDATE dbo.eingangsvorgaenge SET eingangs_nr = CAST(@id AS NVARCHAR(20)) WHERE id = @id;
        INSERT INTO dbo.eingangspositionen (firma_id, eingangsvorgang_id, eingangserwartung_id, positions_nr, reparatur_id,
            quelle_dokument_id, quelle_dokument_position_id, retoure_id, produkt_id, bezeichnung, menge, einheit,
            seriennummer, chargennummer, inventarnummer, eigentumsart, zustand, zubehoer, disposition, klaergrund, zielort,
            zielabteilung_id, fehlerbeschreibung, notiz, gewuenschte_bearbeitung, gewuenschte_bearbeitung_text,
            zustandsklasse, zustand_wie_erwartet, erstellt_am_utc, geaendert_am_utc, row_version)
        SELECT @firma_id, @id, p.eingangserwartung_id, p.positions_nr, p.reparatur_id, p.quelle_dokument_id,
            p.quelle_dokument_position_id, p.retoure_id, p.produkt_id, p.bezeichnung, p.menge, p.einheit, p.seriennummer,
            p.chargennummer, p.inventarnummer, p.eigentumsart, p.zustand, p.zubehoer, p.disposition, p.klaergrund,
            p.zielort, p.zielabteilung_id, p.fehlerbeschreibung, p.notiz, p.gewuenschte_bearbeitung,
            p.gewuenschte_bearbeitung_text, p.zustandsklasse, p.zustand_wie_erwartet, SYSUTCDATETIME(),
            SYSUTCDATETIME(), 1
        FROM OPENJSON(ISNULL(@positionen_json, N'[]')) WITH (
            eingangserwartung_id INT, positions_nr INT, reparatur_id INT, quelle_dokument_id INT,
            quelle_dokument_position_id NVARCHAR(MAX), retoure_id INT, produkt_id INT, bezeichnung NVARCHAR(MAX),
            menge DECIMAL(18,2), einheit NVARCHAR(MAX), seriennummer NVARCHAR(MAX), chargennummer NVARCHAR(MAX),
            inventarnummer NVARCHAR(MAX), eigentumsart INT, zustand NVARCHAR(MAX), zubehoer NVARCHAR(MAX),
            disposition INT, klaergrund INT, zielort NVARCHAR(MAX), zielabteilung_id INT,
            fehlerbeschreibung NVARCHAR(MAX), notiz NVARCHAR(MAX), gewuenschte_bearbeitung INT,
            gewuenschte_bearbeitung_text NVARCHAR(MAX), zustandsklasse INT, zustand_wie_erwartet BIT) p;
        UPDATE e SET eingetroffene_menge = ISNULL(e.eingetroffene_menge, 0) + p.menge,
            status = CASE WHEN ISNULL(e.eingetroffene_menge, 0) + p.menge >= e.erwartete_menge THEN 30 ELSE 20 END,
            row_version = e.row_version + 1, geaendert_am_utc = SYSUTCDATETIME()
        FROM dbo.eingangserwartungen e
        JOIN (SELECT eingangserwartung_id, SUM(menge) AS menge
              FROM OPENJSON(ISNULL(@positionen_json, N'[]')) WITH (eingangserwartung_id INT, menge DECIMAL(18,2))
              GROUP BY eingangserwartung_id) p ON p.eingangserwartung_id = e.id
        WHERE e.firma_id = @firma_id;
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 20, @id, 30,
            @erstellt_von_mitarbeiter_id;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.eingangsvorgaenge WHERE firma_id = @firma_id AND id = @id;
END
GO
CREATE OR ALTER PROCEDURE dbo.EingangUpdate
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @eingangsvorgang_id INT,
    @erwartete_row_version BIGINT,
    @payload_json NVARCHAR(MAX),
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT, @status INT;
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        EXEC dbo.EingangVorgangPruefen @firma_id, @eingangsvorgang_id, @erwartete_row_version, @status OUTPUT;
        SET @id = @eingangsvorgang_id;
        UPDATE v SET eingang_am_utc = j.eingang_am_utc, angenommen_von_mitarbeiter_id = j.angenommen_von_mitarbeiter_id,
            absender = j.absender, versanddienstleister = j.versanddienstleister, sendungsnummer = j.sendungsnummer,
            tatsaechliche_packstuecke = j.tatsaechliche_packstuecke, verpackungszustand = j.verpackungszustand,
            eingangsort = j.eingangsort, aktueller_ablageort = j.aktueller_ablageort, status = j.status,
            kunde_id = j.kunde_id, ansprechpartner_id = j.ansprechpartner_id, notiz = j.notiz, mb_nummer = j.mb_nummer,
            row_version = v.row_version + 1, geaendert_am_utc = SYSUTCDATETIME()
        FROM dbo.eingangsvorgaenge v
        CROSS JOIN OPENJSON(@payload_json) WITH (
            eingang_am_utc DATETIMEOFFSET, angenommen_von_mitarbeiter_id INT, absender NVARCHAR(MAX),
            versanddienstleister NVARCHAR(MAX), sendungsnummer NVARCHAR(MAX), tatsaechliche_packstuecke DECIMAL(18,2),
            verpackungszustand NVARCHAR(MAX), eingangsort NVARCHAR(MAX), aktueller_ablageort NVARCHAR(MAX), status INT,
            kunde_id INT, ansprechpartner_id INT, notiz NVARCHAR(MAX), mb_nummer NVARCHAR(MAX)) j
        WHERE v.firma_id = @firma_id AND v.id = @id;
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 20, @id, 10,
            @erstellt_von_mitarbeiter_id;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.eingangsvorgaenge WHERE firma_id = @firma_id AND id = @id;
END
GO
-- Speichert Kopf und Positionen in einem; jede Position wird gegen ihre eigene Row-Version geprueft.
CREATE OR ALTER PROCEDURE dbo.EingangNachbearbeiten
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @eingangsvorgang_id INT,
    @erwartete_row_version BIGINT,
    @payload_json NVARCHAR(MAX),
    @positionen_json NVARCHAR(MAX),
    @zeitpunkt_utc DATETIME2,
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT, @status INT, @geaendert INT;
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        IF EXISTS (SELECT 1 FROM dbo.eingangsvorgaenge
                   WHERE firma_id = @firma_id AND id = @eingangsvorgang_id AND status = 90)
            THROW 51360, N'Stornierte Vorgaenge koennen nicht nachbearbeitet werden.', 1;
        EXEC dbo.EingangVorgangPruefen @firma_id, @eingangsvorgang_id, @erwartete_row_version, @status OUTPUT;
        SET @id = @eingangsvorgang_id;
        UPDATE v SET eingang_am_utc = j.eingang_am_utc, angenommen_von_mitarbeiter_id = j.angenommen_von_mitarbeiter_id,
            absender = j.absender, versanddienstleister = j.versanddienstleister, sendungsnummer = j.sendungsnummer,
            tatsaechliche_packstuecke = j.tatsaechliche_packstuecke, verpackungszustand = j.verpackungszustand,
            eingangsort = j.eingangsort, aktueller_ablageort = j.aktueller_ablageort, notiz = j.notiz,
            row_version = v.row_version + 1, geaendert_am_utc = @zeitpunkt_utc
        FROM dbo.eingangsvorgaenge v
        CROSS JOIN OPENJSON(@payload_json) WITH (
            eingang_am_utc DATETIMEOFFSET, angenommen_von_mitarbeiter_id INT, absender NVARCHAR(MAX),
            versanddienstleister NVARCHAR(MAX), sendungsnummer NVARCHAR(MAX), tatsaechliche_packstuecke DECIMAL(18,2),
            verpackungszustand NVARCHAR(MAX), eingangsort NVARCHAR(MAX), aktueller_ablageort NVARCHAR(MAX),
            notiz NVARCHAR(MAX)) j
        WHERE v.firma_id = @firma_id AND v.id = @id;
        UPDATE x SET bezeichnung = p.bezeichnung, menge = p.menge, einheit = p.einheit, seriennummer = p.seriennummer,
            chargennummer = p.chargennummer, inventarnummer = p.inventarnummer, eigentumsart = p.eigentumsart,
            zustandsklasse = p.zustandsklasse, zustand_wie_erwartet = p.zustand_wie_erwartet, zustand = p.zustand,
            zubehoer = p.zubehoer, zielort = p.zielort, notiz = p.notiz,
            row_version = x.row_version + 1, geaendert_am_utc = @zeitpunkt_utc
        FROM dbo.eingangspositionen x
        JOIN OPENJSON(ISNULL(@positionen_json, N'[]')) WITH (
            eingangsposition_id INT, erwartete_row_version BIGINT, bezeichnung NVARCHAR(MAX), menge DECIMAL(18,2),
            einheit NVARCHAR(MAX), seriennummer NVARCHAR(MAX), chargennummer NVARCHAR(MAX),
            inventarnummer NVARCHAR(MAX), eigentumsart INT, zustandsklasse INT, zustand_wie_erwartet BIT,
            zustand NVARCHAR(MAX), zubehoer NVARCHAR(MAX), zielort NVARCHAR(MAX), notiz NVARCHAR(MAX)) p
          ON x.id = p.eingangsposition_id AND x.row_version = p.erwartete_row_version
        WHERE x.firma_id = @firma_id AND x.eingangsvorgang_id = @id;
        SET @geaendert = @@ROWCOUNT;
        IF @geaendert <> (SELECT COUNT(*) FROM OPENJSON(ISNULL(@positionen_json, N'[]')))
            THROW 51344, N'Row-Version einer Eingangsposition ist veraltet.', 1;
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 20, @id, 110,
            @erstellt_von_mitarbeiter_id;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.eingangsvorgaenge WHERE firma_id = @firma_id AND id = @id;
END
GO
-- Storno wie EingangStornoPruefer: nicht zweimal und nicht nach einer Uebergabe an die Werkstatt. Der Status davor
-- bleibt als alter Wert der Historienzeile stehen; die Reaktivierung stellt ihn wieder her.
CREATE OR ALTER PROCEDURE dbo.EingangStornieren
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @eingangsvorgang_id INT,
    @erwartete_row_version BIGINT,
    @grund NVARCHAR(MAX),
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT, @status INT, @alter_wert NVARCHAR(20);
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        EXEC dbo.EingangVorgangPruefen @firma_id, @eingangsvorgang_id, @erwartete_row_version, @status OUTPUT;
        IF @status = 90
            THROW 51354, N'Der Eingangsvorgang ist bereits storniert.', 1;
        IF EXISTS (SELECT 1 FROM dbo.eingangspositionen WHERE firma_id = @firma_id
                   AND eingangsvorgang_id = @eingangsvorgang_id AND an_werkstatt_uebergeben_am_utc IS NOT NULL)
            THROW 51355, N'Der Eingangsvorgang hat an die Werkstatt uebergebene Positionen und kann nicht storniert werden.', 1;
        SET @id = @eingangsvorgang_id;
        UPDATE dbo.eingangsvorgaenge SET status = 90, storno_grund = @grund, storniert_am_utc = SYSUTCDATETIME(),
            row_version = row_version + 1, geaendert_am_utc = SYSUTCDATETIME()
        WHERE firma_id = @firma_id AND id = @id;
        SET @alter_wert = CAST(@status AS NVARCHAR(20));
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 20, @id, 90,
            @erstellt_von_mitarbeiter_id, @alter_wert, N'90', @grund;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.eingangsvorgaenge WHERE firma_id = @firma_id AND id = @id;
END
GO
CREATE OR ALTER PROCEDURE dbo.EingangReaktivieren
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @eingangsvorgang_id INT,
    @erwartete_row_version BIGINT,
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT, @status INT, @vorher INT, @neuer_wert NVARCHAR(20);
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        EXEC dbo.EingangVorgangPruefen @firma_id, @eingangsvorgang_id, @erwartete_row_version, @status OUTPUT;
        IF @status <> 90
            THROW 51356, N'Nur ein stornierter Eingangsvorgang kann reaktiviert werden.', 1;
        SET @id = @eingangsvorgang_id;
        SELECT TOP (1) @vorher = TRY_CAST(alter_wert AS INT)
        FROM dbo.eingang_historie
        WHERE firma_id = @firma_id AND objekt_typ = 20 AND objekt_id = @id AND ereignis = 90
        ORDER BY id DESC;
        SET @vorher = ISNULL(@vorher, 0);
        UPDATE dbo.eingangsvorgaenge SET status = @vorher, storno_grund = NULL, storniert_am_utc = NULL,
            row_version = row_version + 1, geaendert_am_utc = SYSUTCDATETIME()
        WHERE firma_id = @firma_id AND id = @id;
        SET @neuer_wert = CAST(@vorher AS NVARCHAR(20));
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 20, @id, 95,
            @erstellt_von_mitarbeiter_id, N'90', @neuer_wert;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.eingangsvorgaenge WHERE firma_id = @firma_id AND id = @id;
END
GO
-- Loeschen wie EingangStornoPruefer.PruefeLoeschung; liefert die Id des geloeschten Eingangs.
CREATE OR ALTER PROCEDURE dbo.EingangLoeschen
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @eingangsvorgang_id INT,
    @erwartete_row_version BIGINT,
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT, @status INT;
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        EXEC dbo.EingangVorgangPruefen @firma_id, @eingangsvorgang_id, @erwartete_row_version, @status OUTPUT;
        SET @id = @eingangsvorgang_id;
        IF EXISTS (SELECT 1 FROM dbo.eingangsanhaenge a WHERE a.firma_id = @firma_id AND (a.eingangsvorgang_id = @id
                   OR a.eingangsposition_id IN (SELECT p.id FROM dbo.eingangspositionen p
                                                WHERE p.firma_id = @firma_id AND p.eingangsvorgang_id = @id)))
            THROW 51357, N'Der Eingangsvorgang hat Anhaenge und kann nicht geloescht werden.', 1;
        IF EXISTS (SELECT 1 FROM dbo.eingangspositionen p WHERE p.firma_id = @firma_id AND p.eingangsvorgang_id = @id
                   AND (p.reparatur_id IS NOT NULL OR p.werkstatt_bereit_am_utc IS NOT NULL
                        OR p.an_werkstatt_uebergeben_am_utc IS NOT NULL OR p.eingangserwartung_id IS NOT NULL
                        OR p.retoure_id IS NOT NULL OR p.quelle_dokument_id IS NOT NULL
                        OR ISNULL(LTRIM(RTRIM(p.quelle_dokument_position_id)), N'') <> N''))
            THROW 51358, N'Der Eingangsvorgang ist mit Serviceauftrag, Erwartung, Retoure oder Beleg verknuepft und kann nicht geloescht werden.', 1;
        DELETE FROM dbo.eingangspositionen WHERE firma_id = @firma_id AND eingangsvorgang_id = @id;
        DELETE FROM dbo.eingangsvorgaenge WHERE firma_id = @firma_id AND id = @id;
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 20, @id, 100,
            @erstellt_von_mitarbeiter_id;
    END
    COMMIT TRANSACTION;
    SELECT @id AS id;
END
GO
CREATE OR ALTER PROCEDURE dbo.EingangPositionServiceZuordnen
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @eingangsposition_id INT,
    @erwartete_row_version BIGINT,
    @reparatur_id INT,
    @zielort NVARCHAR(MAX),
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT, @neuer_wert NVARCHAR(20);
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        EXEC dbo.EingangPositionPruefen @firma_id, @eingangsposition_id, @erwartete_row_version;
        SET @id = @eingangsposition_id;
        UPDATE dbo.eingangspositionen SET reparatur_id = @reparatur_id, zielort = @zielort, disposition = 20,
            row_version = row_version + 1, geaendert_am_utc = SYSUTCDATETIME()
        WHERE firma_id = @firma_id AND id = @id;
        SET @neuer_wert = CAST(@reparatur_id AS NVARCHAR(20));
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 30, @id, 40,
            @erstellt_von_mitarbeiter_id, N'', @neuer_wert;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.eingangspositionen WHERE firma_id = @firma_id AND id = @id;
END
GO
CREATE OR ALTER PROCEDURE dbo.EingangPositionZustandSetzen
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @eingangsposition_id INT,
    @erwartete_row_version BIGINT,
    @zustandsklasse INT,
    @wie_erwartet BIT,
    @zustand NVARCHAR(MAX),
    @zeitpunkt_utc DATETIME2,
    @erstellt_von_mitarbeiter_id INT,
    @klaergrund INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT;
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        EXEC dbo.EingangPositionPruefen @firma_id, @eingangsposition_id, @erwartete_row_version;
        SET @id = @eingangsposition_id;
        UPDATE dbo.eingangspositionen SET zustandsklasse = @zustandsklasse, zustand_wie_erwartet = @wie_erwartet,
            zustand = @zustand, klaergrund = @klaergrund, zustand_geprueft_am_utc = @zeitpunkt_utc,
            zustand_geprueft_von_mitarbeiter_id = @erstellt_von_mitarbeiter_id,
            row_version = row_version + 1, geaendert_am_utc = SYSUTCDATETIME()
        WHERE firma_id = @firma_id AND id = @id;
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 30, @id, 10,
            @erstellt_von_mitarbeiter_id, N'', @zustand;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.eingangspositionen WHERE firma_id = @firma_id AND id = @id;
END
GO
-- Werkstattbereit nur mit Serviceauftrag (eigenem oder dem der Erwartung) und ohne blockierende Klaerung
-- (Eingangsposition.HatBlockierendeKlaerung: ein Klaergrund, Disposition Ungeklaert oder Quarantaene).
CREATE OR ALTER PROCEDURE dbo.EingangWerkstattBereitSetzen
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @eingangsposition_id INT,
    @erwartete_row_version BIGINT,
    @zeitpunkt_utc DATETIME2,
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT, @meldung NVARCHAR(2048);
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        EXEC dbo.EingangPositionPruefen @firma_id, @eingangsposition_id, @erwartete_row_version;
        SET @id = @eingangsposition_id;
        IF EXISTS (SELECT 1 FROM dbo.eingangspositionen p
                   LEFT JOIN dbo.eingangserwartungen e ON e.firma_id = p.firma_id AND e.id = p.eingangserwartung_id
                   WHERE p.firma_id = @firma_id AND p.id = @id
                     AND (COALESCE(p.reparatur_id, e.reparatur_id) IS NULL OR p.klaergrund <> 0 OR p.disposition IN (0, 60)))
        BEGIN
            SET @meldung = CONCAT(N'Die Eingangsposition ', @id, N' ist nicht freigegeben.');
            THROW 51345, @meldung, 1;
        END
        UPDATE dbo.eingangspositionen SET werkstatt_bereit_am_utc = @zeitpunkt_utc, row_version = row_version + 1,
            geaendert_am_utc = SYSUTCDATETIME()
        WHERE firma_id = @firma_id AND id = @id;
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 30, @id, 50,
            @erstellt_von_mitarbeiter_id;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.eingangspositionen WHERE firma_id = @firma_id AND id = @id;
END
GO
CREATE OR ALTER PROCEDURE dbo.EingangAnWerkstattUebergeben
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @eingangsposition_id INT,
    @erwartete_row_version BIGINT,
    @zeitpunkt_utc DATETIME2,
    @zielort NVARCHAR(MAX),
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT, @meldung NVARCHAR(2048);
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        EXEC dbo.EingangPositionPruefen @firma_id, @eingangsposition_id, @erwartete_row_version;
        SET @id = @eingangsposition_id;
        IF EXISTS (SELECT 1 FROM dbo.eingangspositionen
                   WHERE firma_id = @firma_id AND id = @id AND werkstatt_bereit_am_utc IS NULL)
        BEGIN
            SET @meldung = CONCAT(N'Die Eingangsposition ', @id, N' ist nicht werkstattbereit.');
            THROW 51346, @meldung, 1;
        END
        UPDATE dbo.eingangspositionen SET an_werkstatt_uebergeben_am_utc = @zeitpunkt_utc,
            zielort = COALESCE(NULLIF(@zielort, N''), zielort), row_version = row_version + 1,
            geaendert_am_utc = SYSUTCDATETIME()
        WHERE firma_id = @firma_id AND id = @id;
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 30, @id, 60,
            @erstellt_von_mitarbeiter_id, N'', @zielort;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.eingangspositionen WHERE firma_id = @firma_id AND id = @id;
END
GO
CREATE OR ALTER PROCEDURE dbo.EingangAnhangAdd
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @eingangsvorgang_id INT,
    @eingangsposition_id INT,
    @typ INT,
    @original_dateiname NVARCHAR(MAX),
    @speicher_name NVARCHAR(MAX),
    @content_type NVARCHAR(MAX),
    @dateigroesse_bytes BIGINT,
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT;
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        INSERT INTO dbo.eingangsanhaenge (firma_id, eingangsvorgang_id, eingangsposition_id, typ, original_dateiname,
            speicher_name, content_type, dateigroesse_bytes, hinzugefuegt_von_mitarbeiter_id, hinzugefuegt_am_utc)
        VALUES (@firma_id, @eingangsvorgang_id, @eingangsposition_id, @typ, @original_dateiname, @speicher_name,
            @content_type, @dateigroesse_bytes, @erstellt_von_mitarbeiter_id, SYSUTCDATETIME());
        SET @id = SCOPE_IDENTITY();
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 50, @id, 0,
            @erstellt_von_mitarbeiter_id;
    END
    COMMIT TRANSACTION;
    SELECT * FROM dbo.eingangsanhaenge WHERE firma_id = @firma_id AND id = @id;
END
GO
CREATE OR ALTER PROCEDURE dbo.EingangAnhangDelete
    @firma_id INT,
    @request_id UNIQUEIDENTIFIER,
    @payload_hash NVARCHAR(MAX),
    @operation_typ INT,
    @eingangsanhang_id INT,
    @erstellt_von_mitarbeiter_id INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @id INT;
    BEGIN TRANSACTION;
    EXEC dbo.EingangWiederholung @firma_id, @request_id, @payload_hash, @operation_typ, @id OUTPUT;
    IF @id IS NULL
    BEGIN
        DELETE FROM dbo.eingangsanhaenge WHERE firma_id = @firma_id AND id = @eingangsanhang_id;
        IF @@ROWCOUNT = 0
            THROW 51359, N'Der Eingangsanhang wurde nicht gefunden.', 1;
        SET @id = @eingangsanhang_id;
        EXEC dbo.EingangVermerken @firma_id, @request_id, @payload_hash, @operation_typ, 50, @id, 100,
            @erstellt_von_mitarbeiter_id;
    END
    COMMIT TRANSACTION;
    SELECT @id AS id;
END
GO
