-- Offene Spiegelfehler des Zahlungsledgers (SqlZahlungsledgerSchreiber): je Altzahlung ein offener
-- Eintrag, bis eine Aktion desselben Altdatensatzes gelingt (erledigt_am).
IF OBJECT_ID(N'dbo.zahlungsledger_spiegelfehler', N'U') IS NULL
    CREATE TABLE dbo.[zahlungsledger_spiegelfehler] (
        [id] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [firma_id] INT NOT NULL,
        [alt_zahlung_id] INT NOT NULL,
        [aktion] TINYINT NOT NULL,
        [fehlertext] NVARCHAR(MAX) NULL,
        [versuche] INT NOT NULL DEFAULT 1,
        [aufgetreten_am] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
        [erledigt_am] DATETIME2 NULL);
