namespace BribeRio.SharedModels
{
    /// <summary>
    /// Was ein Mahnbeleg beim Anlegen über seine Mahnung festhält (jsonb-Spalte MahnungSnapshot des
    /// Dokuments): die gemahnte Rechnung, Stufe, Mahndatum, Frist und Gebühr.
    /// </summary>
    public class MahnungSnapshot
    {
        public long? RechnungId { get; set; }

        public int? Mahnstufe { get; set; }

        public DateTime? Mahndatum { get; set; }

        public DateTime? FristDatum { get; set; }

        public decimal? Mahngebuehr { get; set; }
    }
}
