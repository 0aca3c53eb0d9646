-- 316: zentrale Ablage des eBay-Werkzeugs (SqlEbayListingRepository): Angebote und ihr Protokoll,
-- die Einstellungen je Firma, Hersteller, das Kategorie-Gedaechtnis und die Editor-Sperren.
IF OBJECT_ID(N'dbo.ebay_angebote', N'U') IS NULL
    CREATE TABLE dbo.[ebay_angebote] (
        [id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [status] NVARCHAR(20) NOT NULL,
        [item_id] NVARCHAR(30) NULL,
        [produkt_id] INT NULL,
        [titel] NVARCHAR(500) NOT NULL,
        [sku] NVARCHAR(200) NOT NULL,
        [daten_json] NVARCHAR(MAX) NOT NULL,
        [geaendert_utc] DATETIME2 NOT NULL,
        [ausgeblendet_utc] DATETIME2 NULL,
        [version] INT NOT NULL,
        [erstellt_utc] DATETIME2 NOT NULL,
        [arbeitsplatz] NVARCHAR(100) NULL,
        [abbild_utc] DATETIME2 NULL);
GO
-- Eine Angebotsnummer gehoert je Firma zu hoechstens einem Angebot.
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.ebay_angebote') AND name = N'ux_ebay_angebote_item')
    CREATE UNIQUE INDEX [ux_ebay_angebote_item] ON dbo.[ebay_angebote] ([firma_id], [item_id]) WHERE [item_id] IS NOT NULL;
GO
IF OBJECT_ID(N'dbo.ebay_angebote_protokoll', N'U') IS NULL
    CREATE TABLE dbo.[ebay_angebote_protokoll] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [zeit_utc] DATETIME2 NOT NULL,
        [aktion] NVARCHAR(100) NOT NULL,
        [angebot_id] UNIQUEIDENTIFIER NULL,
        [item_id] NVARCHAR(30) NULL,
        [titel] NVARCHAR(500) NULL,
        [erfolg] BIT NOT NULL,
        [ergebnis] NVARCHAR(4000) NULL,
        [meldungen] NVARCHAR(MAX) NULL,
        [benutzer] NVARCHAR(200) NULL,
        [arbeitsplatz] NVARCHAR(100) NULL,
        [herkunft] NVARCHAR(200) NULL);
GO
IF OBJECT_ID(N'dbo.ebay_werkzeug_einstellungen', N'U') IS NULL
    CREATE TABLE dbo.[ebay_werkzeug_einstellungen] (
        [firma_id] INT NOT NULL PRIMARY KEY,
        [daten_json] NVARCHAR(MAX) NOT NULL DEFAULT N'{}',
        [version] INT NOT NULL DEFAULT 0,
        [geaendert_utc] DATETIME2 NULL,
        [letzter_abgleich_utc] DATETIME2 NULL);
GO
IF OBJECT_ID(N'dbo.ebay_hersteller', N'U') IS NULL
    CREATE TABLE dbo.[ebay_hersteller] (
        [firma_id] INT NOT NULL,
        [schluessel] NVARCHAR(200) NOT NULL,
        [name] NVARCHAR(200) NOT NULL,
        [daten_json] NVARCHAR(MAX) NOT NULL,
        [geaendert_utc] DATETIME2 NOT NULL,
        [version] INT NOT NULL,
        PRIMARY KEY ([firma_id], [schluessel]));
GO
IF OBJECT_ID(N'dbo.ebay_kategorie_gedaechtnis', N'U') IS NULL
    CREATE TABLE dbo.[ebay_kategorie_gedaechtnis] (
        [firma_id] INT NOT NULL,
        [schluessel] NVARCHAR(400) NOT NULL,
        [daten_json] NVARCHAR(MAX) NOT NULL,
        [geaendert_utc] DATETIME2 NOT NULL,
        PRIMARY KEY ([firma_id], [schluessel]));
GO
IF OBJECT_ID(N'dbo.ebay_editor_sperren', N'U') IS NULL
    CREATE TABLE dbo.[ebay_editor_sperren] (
        [firma_id] INT NOT NULL,
        [angebot_id] UNIQUEIDENTIFIER NOT NULL,
        [sitzung] UNIQUEIDENTIFIER NOT NULL,
        [benutzer] NVARCHAR(200) NULL,
        [arbeitsplatz] NVARCHAR(100) NULL,
        [gesetzt_utc] DATETIME2 NOT NULL,
        [bis_utc] DATETIME2 NOT NULL,
        PRIMARY KEY ([firma_id], [angebot_id], [sitzung]));
