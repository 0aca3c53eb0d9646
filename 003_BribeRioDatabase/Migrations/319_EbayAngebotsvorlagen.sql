-- 319: Angebotsvorlagen des eBay-Werkzeugs (SqlEbayListingRepository); ein Name ist je Firma
-- nur einmal vergeben (name_schluessel).
IF OBJECT_ID(N'dbo.ebay_angebotsvorlagen', N'U') IS NULL
    CREATE TABLE dbo.[ebay_angebotsvorlagen] (
        [firma_id] INT NOT NULL,
        [id] UNIQUEIDENTIFIER NOT NULL,
        [name] NVARCHAR(80) NOT NULL,
        [name_schluessel] NVARCHAR(80) NOT NULL,
        [daten_json] NVARCHAR(MAX) NOT NULL,
        [herkunft] NVARCHAR(20) NOT NULL,
        [bestaetigt] BIT NOT NULL,
        [version] INT NOT NULL,
        [erstellt_utc] DATETIME2 NOT NULL,
        [erstellt_von] NVARCHAR(200) NULL,
        [geaendert_utc] DATETIME2 NOT NULL,
        [geaendert_von] NVARCHAR(200) NULL,
        PRIMARY KEY ([firma_id], [id]),
        CONSTRAINT [ux_ebay_angebotsvorlagen_name] UNIQUE ([firma_id], [name_schluessel]));
