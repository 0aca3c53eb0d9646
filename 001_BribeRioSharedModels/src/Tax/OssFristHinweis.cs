namespace BribeRio.SharedModels.Tax
{
    /// <summary>Ein Hinweis zu einer OSS-Quartalspflicht: Art, Schwere, Quartal und Frist.</summary>
    public sealed class OssFristHinweis
    {
        public OssHinweisArt Art { get; init; }
        public OssHinweisSchwere Schwere { get; init; }
        public OssQuartal? Quartal { get; init; }
        public DateTime? Frist { get; init; }
        public int TageBisFrist { get; init; }
        public OssPflichtStand Stand { get; init; }
        /// <summary>Zahl der fehlenden Belege beim Hinweis <see cref="OssHinweisArt.BelegeFehlen"/>.</summary>
        public int Anzahl { get; init; }
        public string? Grund { get; init; }
    }
}
