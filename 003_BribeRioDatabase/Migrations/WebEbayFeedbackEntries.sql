-- Website-Bewertungen (SqlBewertungenRepository.AddBewertungWebAsync, SqlProdukteRepository
-- .GetBewertungenWebAsync). Das Modell WebEbayFeedbackEntry benennt keine Spalten; die Tabelle
-- traegt die Id, die das Anlegen zurueckgibt, und die Firma.
IF OBJECT_ID(N'dbo.WebEbayFeedbackEntries', N'U') IS NULL
    CREATE TABLE dbo.[WebEbayFeedbackEntries] (
        [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NULL);
