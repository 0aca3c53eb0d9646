-- 275: Mahnregister (SqlMahnwesenRepository, Tabelle mahnungen) mit Mahnbeleg und Versandkanal.
-- Ein Mahnbeleg steht je Firma hoechstens einmal im Register; Zeilen ohne Mahnbeleg bleiben
-- mehrfach erfassbar (gefilterter Index).
IF OBJECT_ID(N'dbo.mahnungen', N'U') IS NULL
    CREATE TABLE dbo.[mahnungen] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [beleg_id] INT NOT NULL,
        [kunden_id] INT NULL,
        [kunden_name] NVARCHAR(MAX) NULL,
        [rechnungs_nr] NVARCHAR(MAX) NULL,
        [rechnungsdatum] DATETIME2 NOT NULL,
        [faelligkeitsdatum] DATETIME2 NOT NULL,
        [offener_betrag] DECIMAL(18,2) NOT NULL,
        [mahn_gebuehr] DECIMAL(18,2) NOT NULL,
        [mahn_stufe] INT NOT NULL,
        [mahn_datum] DATETIME2 NOT NULL,
        [zahlungsfrist] DATE NULL,
        [versand_datum] DATETIME2 NULL,
        [status] NVARCHAR(40) NOT NULL,
        [notiz] NVARCHAR(MAX) NULL,
        [firma_id] INT NOT NULL,
        [user_id] UNIQUEIDENTIFIER NOT NULL);
GO
IF COL_LENGTH(N'dbo.mahnungen', N'mahnbeleg_id') IS NULL
    ALTER TABLE dbo.[mahnungen] ADD [mahnbeleg_id] INT NULL;
IF COL_LENGTH(N'dbo.mahnungen', N'versand_kanal') IS NULL
    ALTER TABLE dbo.[mahnungen] ADD [versand_kanal] NVARCHAR(20) NULL;
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.mahnungen') AND name = N'ux_mahnungen_firma_mahnbeleg')
    CREATE UNIQUE INDEX [ux_mahnungen_firma_mahnbeleg] ON dbo.[mahnungen] ([firma_id], [mahnbeleg_id])
        WHERE [mahnbeleg_id] IS NOT NULL;
-- Der Versandkanal ist einer aus MahnVersandKanal.
IF NOT EXISTS (SELECT 1 FROM sys.check_constraints WHERE parent_object_id = OBJECT_ID(N'dbo.mahnungen') AND name = N'ck_mahnungen_versand_kanal')
    ALTER TABLE dbo.[mahnungen] ADD CONSTRAINT [ck_mahnungen_versand_kanal] CHECK ([versand_kanal] IS NULL OR [versand_kanal] IN (N'email', N'post', N'vermerkt'));
