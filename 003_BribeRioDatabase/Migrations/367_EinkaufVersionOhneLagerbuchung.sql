-- 367: Spalten der Einkaufstabellen (EinkaufSpalten367), die Anlegen und Aendern nie aus dem Modell
-- schreiben: die Marke "nicht ins Lager" (SetzeOhneLagerbuchungAsync) und die Version, die die
-- Datenbank fuehrt (SpeichereVorgangAsync vergleicht sie).
IF COL_LENGTH(N'dbo.EinkaufBestellungen', N'version') IS NULL
    ALTER TABLE dbo.[EinkaufBestellungen] ADD [version] INT NOT NULL DEFAULT 1;
IF COL_LENGTH(N'dbo.EinkaufBestellungen', N'ohne_lagerbuchung_am') IS NULL
    ALTER TABLE dbo.[EinkaufBestellungen] ADD [ohne_lagerbuchung_am] DATETIME2 NULL;
IF COL_LENGTH(N'dbo.EinkaufBestellungen', N'ohne_lagerbuchung_von') IS NULL
    ALTER TABLE dbo.[EinkaufBestellungen] ADD [ohne_lagerbuchung_von] NVARCHAR(200) NULL;
GO
-- Eine aus dem Modell angelegte Spalte version bekommt ihren Startwert.
UPDATE dbo.[EinkaufBestellungen] SET [version] = 1 WHERE [version] IS NULL;
IF NOT EXISTS (SELECT 1 FROM sys.default_constraints
                WHERE parent_object_id = OBJECT_ID(N'dbo.EinkaufBestellungen')
                  AND parent_column_id = COLUMNPROPERTY(OBJECT_ID(N'dbo.EinkaufBestellungen'), N'version', 'ColumnId'))
    ALTER TABLE dbo.[EinkaufBestellungen] ADD DEFAULT 1 FOR [version];
GO
-- Jede Aenderung des Kopfes zaehlt die Version hoch.
CREATE OR ALTER TRIGGER dbo.[tr_EinkaufBestellungen_version] ON dbo.[EinkaufBestellungen]
AFTER UPDATE
AS
BEGIN
    SET NOCOUNT ON;
    IF UPDATE([version]) RETURN;
    UPDATE b SET [version] = b.[version] + 1
      FROM dbo.[EinkaufBestellungen] b
      JOIN inserted i ON i.[Id] = b.[Id];
END
