-- 335: Nachbau des Posteingang-Beschleunigungsindex aus 326 ohne Groessengrenze
-- (EmailOrdnerIndexWartung.AnlegenAsync, mit langer Wartezeit je Batch). Beim ersten Lauf ueber
-- SqlMigrationRunner.RunAsync (Programmstart, 335 steht noch nicht in der Historie) gilt die
-- Grenze der leichten Migration 326, damit der Start nicht am Bau scheitert.
IF OBJECT_ID(N'dbo.EmailReceived', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.[__SqlMigrationsHistory] WHERE [MigrationName] = N'335_EmailReceivedKontoOrdnerDatumNachholen.sql')
   AND (SELECT SUM(p.rows) FROM sys.partitions p WHERE p.object_id = OBJECT_ID(N'dbo.EmailReceived') AND p.index_id IN (0, 1)) > 100000
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.EmailReceived') AND name = N'IX_EmailReceived_KontoOrdnerDatum')
    PRINT N'IX_EmailReceived_KontoOrdnerDatum nicht gebaut: der Posteingang ist gross; der Bau laeuft ueber die Wartung.';
ELSE IF COL_LENGTH(N'dbo.EmailReceived', N'folder_path') = -1
    -- Indexschluessel koennen nicht NVARCHAR(MAX) sein.
    ALTER TABLE dbo.[EmailReceived] ALTER COLUMN [folder_path] NVARCHAR(450) NULL;
GO
IF OBJECT_ID(N'dbo.EmailReceived', N'U') IS NULL
    PRINT N'Tabelle dbo.EmailReceived fehlt.';
ELSE IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.EmailReceived') AND name = N'IX_EmailReceived_KontoOrdnerDatum')
    PRINT N'IX_EmailReceived_KontoOrdnerDatum ist bereits vorhanden.';
ELSE IF COL_LENGTH(N'dbo.EmailReceived', N'folder_path') > 0
BEGIN
    CREATE INDEX [IX_EmailReceived_KontoOrdnerDatum] ON dbo.[EmailReceived] ([firma_id], [konto_id], [folder_path], [datum] DESC, [id] DESC);
    PRINT N'IX_EmailReceived_KontoOrdnerDatum angelegt.';
END
