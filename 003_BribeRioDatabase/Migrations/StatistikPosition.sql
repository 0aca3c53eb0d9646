-- Statistikzeilen je Belegposition (SqlStatistikPositionRepository) und ihre effektive Sicht
-- (SqlStatistikAuswertungRepository, KundenKennzahlSqlBauer, Analyse-Katalog "umsatz_fakten"):
-- die Werte mit dem Vorzeichen der Belegart, nur umsatzrelevante Zeilen (Vorzeichen ungleich 0).
IF OBJECT_ID(N'dbo.statistik_position', N'U') IS NULL
    CREATE TABLE dbo.[statistik_position] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [dokument_id] INT NOT NULL,
        [dokument_nr] INT NOT NULL,
        [dokument_art] NVARCHAR(50) NOT NULL,
        [dokument_status] NVARCHAR(50) NULL,
        [rechnungsdatum] DATE NOT NULL,
        [leistungsdatum] DATE NULL,
        [kunde_id] INT NULL,
        [erstellt_von_benutzer_id] UNIQUEIDENTIFIER NULL,
        [vorzeichen] SMALLINT NOT NULL,
        [position_index] INT NOT NULL,
        [produkt_id] INT NULL,
        [artikelnr_snapshot] NVARCHAR(200) NULL,
        [bezeichnung_snapshot] NVARCHAR(500) NULL,
        [kategorie_snapshot] NVARCHAR(200) NULL,
        [einheit] NVARCHAR(50) NULL,
        [menge] DECIMAL(18,4) NOT NULL,
        [einzelpreis_netto] DECIMAL(18,4) NOT NULL,
        [einzelpreis_brutto] DECIMAL(18,4) NOT NULL,
        [rabatt_prozent] DECIMAL(9,4) NOT NULL,
        [ust_prozent] DECIMAL(9,4) NOT NULL,
        [zeile_netto] DECIMAL(18,4) NOT NULL,
        [zeile_brutto] DECIMAL(18,4) NOT NULL,
        [ek_netto_snapshot] DECIMAL(18,4) NULL,
        [zeile_ek] DECIMAL(18,4) NULL,
        [quelle] NVARCHAR(50) NULL);
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.statistik_position') AND name = N'IX_statistik_position_firma_dokument')
    CREATE INDEX [IX_statistik_position_firma_dokument] ON dbo.[statistik_position] ([firma_id], [dokument_id]);
GO
CREATE OR ALTER VIEW dbo.[vw_StatistikPositionEffektiv] AS
SELECT
    p.[id], p.[firma_id], p.[dokument_id], p.[dokument_nr], p.[dokument_art], p.[dokument_status],
    p.[rechnungsdatum], p.[leistungsdatum], p.[kunde_id], p.[erstellt_von_benutzer_id], p.[vorzeichen],
    p.[position_index], p.[produkt_id], p.[artikelnr_snapshot], p.[bezeichnung_snapshot], p.[kategorie_snapshot],
    p.[einheit], p.[menge], p.[einzelpreis_netto], p.[einzelpreis_brutto], p.[rabatt_prozent], p.[ust_prozent],
    p.[zeile_netto], p.[zeile_brutto], p.[ek_netto_snapshot], p.[zeile_ek], p.[quelle],
    p.[vorzeichen] * p.[menge] AS [effektiv_menge],
    p.[vorzeichen] * p.[zeile_netto] AS [effektiv_netto],
    p.[vorzeichen] * p.[zeile_brutto] AS [effektiv_brutto],
    p.[vorzeichen] * (p.[zeile_netto] - ISNULL(p.[zeile_ek], 0)) AS [effektiv_marge]
FROM dbo.[statistik_position] p
WHERE p.[vorzeichen] <> 0;
