-- 326: Posteingang-Beschleunigungsindex auf dbo.EmailReceived (Konto, Ordner, Datum), wie ihn die
-- Ordnerabfragen von SqlEmailReceivedRepository lesen. Die leichte Migration laeuft beim
-- Programmstart: auf einem grossen Posteingang baut sie nicht, sondern ueberlaesst den Bau
-- der Wartung (335_EmailReceivedKontoOrdnerDatumNachholen.sql).
IF OBJECT_ID(N'dbo.EmailReceived', N'U') IS NOT NULL
   AND (SELECT SUM(p.rows) FROM sys.partitions p WHERE p.object_id = OBJECT_ID(N'dbo.EmailReceived') AND p.index_id IN (0, 1)) > 100000
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.EmailReceived') AND name = N'IX_EmailReceived_KontoOrdnerDatum')
    PRINT N'IX_EmailReceived_KontoOrdnerDatum nicht gebaut: der Posteingang ist gross; der Bau laeuft ueber die Wartung.';
ELSE IF COL_LENGTH(N'dbo.EmailReceived', N'folder_path') = -1
    -- Indexschluessel koennen nicht NVARCHAR(MAX) sein.
    ALTER TABLE dbo.[EmailReceived] ALTER COLUMN [folder_path] NVARCHAR(450) NULL;
GO
IF COL_LENGTH(N'dbo.EmailReceived', N'folder_path') > 0
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.EmailReceived') AND name = N'IX_EmailReceived_KontoOrdnerDatum')
BEGIN
    CREATE INDEX [IX_EmailReceived_KontoOrdnerDatum] ON dbo.[EmailReceived] ([firma_id], [konto_id], [folder_path], [datum] DESC, [id] DESC);
    PRINT N'IX_EmailReceived_KontoOrdnerDatum angelegt.';
END
