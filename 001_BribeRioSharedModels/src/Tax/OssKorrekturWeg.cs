namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Zero means no correction path has been chosen yet.
    /// </summary>
    public enum OssKorrekturWeg
    {
        Unbestimmt = 0,

        /// <summary>Neue Erklärung für den frühesten tatsächlich offenen Zeitraum.</summary>
        InFolgeErklaerung = 1,

        DirektImVerbrauchsstaat = 2,

        ManuellePruefung = 3,
    }
}
