-- 270: Mahnvorbereitung je Rechnung und Stufe (SqlMahnVorbereitungRepository) und die
-- Mahneinstellungen je Firma. Die Gebuehren-Spalten der Einstellungen prueft der Code getrennt.
IF OBJECT_ID(N'dbo.mahn_vorbereitungen', N'U') IS NULL
    CREATE TABLE dbo.[mahn_vorbereitungen] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [rechnung_id] INT NOT NULL,
        [stufe] INT NOT NULL,
        [aktiv] BIT NOT NULL,
        [status] NVARCHAR(40) NOT NULL,
        [grund] NVARCHAR(MAX) NULL,
        [vorbereitet_am] DATETIME2 NULL,
        [spaeter_bis] DATE NULL,
        [mahnung_dokument_id] INT NULL,
        [versendet_am] DATETIME2 NULL,
        [abgeschlossen_am] DATETIME2 NULL,
        [bearbeitet_von] NVARCHAR(120) NULL,
        [user_id] UNIQUEIDENTIFIER NULL,
        [angelegt_am] DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
        [geaendert_am] DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
        [version] INT NOT NULL DEFAULT 1,
        [einmalig] BIT NOT NULL DEFAULT 0,
        CONSTRAINT [ux_mahn_vorbereitungen_rechnung_stufe] UNIQUE ([firma_id], [rechnung_id], [stufe]));
GO
IF OBJECT_ID(N'dbo.mahn_einstellungen', N'U') IS NULL
    CREATE TABLE dbo.[mahn_einstellungen] (
        [firma_id] INT NOT NULL PRIMARY KEY,
        [tage_bis_erinnerung] INT NOT NULL,
        [abstand_mahnung_2] INT NOT NULL,
        [abstand_mahnung_3] INT NOT NULL,
        [version] INT NOT NULL DEFAULT 1,
        [geaendert_am] DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
        [geaendert_von] NVARCHAR(120) NULL,
        [user_id] UNIQUEIDENTIFIER NULL);
