-- 247: festgeschriebene Bewertung einer gebuchten Inventurposition (EK netto je Stueck zum
-- Buchungszeitpunkt), die SqlLagerRepository in dbo.inventur_positionen schreibt und liest.
IF OBJECT_ID(N'dbo.inventur_positionen', N'U') IS NOT NULL
   AND COL_LENGTH(N'dbo.inventur_positionen', N'ek_netto_gebucht') IS NULL
    ALTER TABLE dbo.[inventur_positionen] ADD [ek_netto_gebucht] DECIMAL(18,4) NULL;
