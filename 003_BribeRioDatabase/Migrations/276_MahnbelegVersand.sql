-- 276: Versandreservierung je Mahnbeleg (mahnbeleg_versand, eine Zeile je Firma und Mahnbeleg)
-- und die Belegung einer Mahnstufe je Rechnung (mahn_stufen_belegung), beide aus
-- SqlMahnwesenRepository.
IF OBJECT_ID(N'dbo.mahnbeleg_versand', N'U') IS NULL
    CREATE TABLE dbo.[mahnbeleg_versand] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [mahnbeleg_id] INT NOT NULL,
        [vorgang_id] UNIQUEIDENTIFIER NOT NULL,
        [status] NVARCHAR(20) NOT NULL,
        [zweck] NVARCHAR(20) NOT NULL,
        [arbeitsplatz] NVARCHAR(120) NULL,
        [bearbeitet_von] NVARCHAR(120) NULL,
        [user_id] UNIQUEIDENTIFIER NULL,
        [reserviert_am] DATETIME2 NOT NULL,
        [geaendert_am] DATETIME2 NOT NULL,
        [version] INT NOT NULL);
GO
IF NOT EXISTS (SELECT 1 FROM sys.key_constraints WHERE parent_object_id = OBJECT_ID(N'dbo.mahnbeleg_versand') AND name = N'ux_mahnbeleg_versand_beleg')
    ALTER TABLE dbo.[mahnbeleg_versand] ADD CONSTRAINT [ux_mahnbeleg_versand_beleg] UNIQUE ([firma_id], [mahnbeleg_id]);
GO
IF OBJECT_ID(N'dbo.mahn_stufen_belegung', N'U') IS NULL
    CREATE TABLE dbo.[mahn_stufen_belegung] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [rechnung_id] INT NOT NULL,
        [stufe] INT NOT NULL,
        [mahnbeleg_id] INT NOT NULL,
        [bearbeitet_von] NVARCHAR(120) NULL,
        [user_id] UNIQUEIDENTIFIER NULL,
        [angelegt_am] DATETIME2 NOT NULL,
        [geaendert_am] DATETIME2 NOT NULL,
        [version] INT NOT NULL,
        CONSTRAINT [ux_mahn_stufen_belegung_stufe] UNIQUE ([firma_id], [rechnung_id], [stufe]));
