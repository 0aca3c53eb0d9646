-- 315: Ablage der eBay-Zentrale (SqlEbayZentraleRepository): abgerufene Datensaetze je Bereich und
-- Schluessel, der Abrufstand je Bereich und das Aktionsprotokoll.
IF OBJECT_ID(N'dbo.ebay_datensaetze', N'U') IS NULL
    CREATE TABLE dbo.[ebay_datensaetze] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [bereich] NVARCHAR(100) NOT NULL,
        [schluessel] NVARCHAR(400) NOT NULL,
        [titel] NVARCHAR(500) NULL,
        [status] NVARCHAR(100) NULL,
        [datum_utc] DATETIME2 NULL,
        [betrag] DECIMAL(18,4) NULL,
        [waehrung] NVARCHAR(10) NULL,
        [bezug] NVARCHAR(200) NULL,
        [kunde] NVARCHAR(200) NULL,
        [daten_json] NVARCHAR(MAX) NOT NULL,
        [abgerufen_utc] DATETIME2 NULL,
        [geaendert_utc] DATETIME2 NOT NULL,
        [version] INT NOT NULL,
        CONSTRAINT [ux_ebay_datensaetze_schluessel] UNIQUE ([firma_id], [bereich], [schluessel]));
GO
IF OBJECT_ID(N'dbo.ebay_abrufstand', N'U') IS NULL
    CREATE TABLE dbo.[ebay_abrufstand] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [bereich] NVARCHAR(100) NOT NULL,
        [beginn_utc] DATETIME2 NULL,
        [ende_utc] DATETIME2 NULL,
        [erfolg] BIT NOT NULL,
        [anzahl] INT NOT NULL,
        [fortsetzung] NVARCHAR(2000) NULL,
        [fehler] NVARCHAR(4000) NULL,
        [geaendert_utc] DATETIME2 NOT NULL,
        CONSTRAINT [ux_ebay_abrufstand_bereich] UNIQUE ([firma_id], [bereich]));
GO
IF OBJECT_ID(N'dbo.ebay_aktionen', N'U') IS NULL
    CREATE TABLE dbo.[ebay_aktionen] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [zeit_utc] DATETIME2 NOT NULL,
        [bereich] NVARCHAR(100) NOT NULL,
        [aktion] NVARCHAR(200) NOT NULL,
        [ziel] NVARCHAR(400) NULL,
        [risiko] NVARCHAR(40) NOT NULL,
        [erfolg] BIT NOT NULL,
        [ergebnis] NVARCHAR(4000) NULL,
        [meldungen] NVARCHAR(MAX) NULL,
        [benutzer] NVARCHAR(200) NULL,
        [quelle] NVARCHAR(20) NOT NULL,
        [argumente_json] NVARCHAR(MAX) NULL,
        [user_id] UNIQUEIDENTIFIER NULL);
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ebay_aktionen') AND name = N'IX_ebay_aktionen_firma_zeit')
    CREATE INDEX [IX_ebay_aktionen_firma_zeit] ON dbo.[ebay_aktionen] ([firma_id], [zeit_utc] DESC);
