namespace BribeRio.SharedModels.Forderungsanalyse
{
    /// <summary>Status einer Forderungsanalyse-Sitzung.</summary>
    public static class ForderungsSitzungStatus
    {
        /// <summary>Eine neu angelegte Sitzung läuft (wie der Vorgabewert von ForderungsSitzung.Status).</summary>
        public const string Erstellt = "laeuft";
    }
}
