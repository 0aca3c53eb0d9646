-- 335: Nachbau des Posteingang-Beschleunigungsindex aus 326 ohne Groessengrenze
-- (EmailOrdnerIndexWartung.AnlegenAsync, mit langer Wartezeit je Batch).
IF COL_LENGTH(N'dbo.EmailReceived', N'folder_path') = -1
    -- Indexschluessel koennen nicht NVARCHAR(MAX) sein.
    ALTER TABLE dbo.[EmailReceived] ALTER COLUMN [folder_path] NVARCHAR(450) NULL;
GO
IF OBJECT_ID(N'dbo.EmailReceived', N'U') IS NULL
    PRINT N'Tabelle dbo.EmailReceived fehlt.';
ELSE IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.EmailReceived') AND name = N'IX_EmailReceived_KontoOrdnerDatum')
    PRINT N'IX_EmailReceived_KontoOrdnerDatum ist bereits vorhanden.';
ELSE
BEGIN
    CREATE INDEX [IX_EmailReceived_KontoOrdnerDatum] ON dbo.[EmailReceived] ([firma_id], [konto_id], [folder_path], [datum] DESC, [id] DESC);
    PRINT N'IX_EmailReceived_KontoOrdnerDatum angelegt.';
END
