namespace BribeRio.SharedModels.Lokal
{
    /// <summary>
    /// Members are numbered implicitly from 0, so Upcoming is the default. Finished, Canceled and
    /// Failed end an import.
    /// </summary>
    public enum ImportPhase
    {
        /// <summary>Import steht bevor</summary>
        Upcoming,

        /// <summary>Artikel werden von eBay abgerufen...</summary>
        FetchingFromEbay,

        /// <summary>Artikelmodelle werden erstellt...</summary>
        BuildingModels,

        /// <summary>Imagebatches werden gespeichert...</summary>
        SavingBatchFiles,

        /// <summary>Artikel Datenbank wird geschrieben...</summary>
        WritingDatabase,

        /// <summary>Import abgeschlossen!</summary>
        Finished,

        /// <summary>Import abgebrochen!</summary>
        Canceled,

        /// <summary>Import fehlgeschlagen!</summary>
        Failed,
    }
}
