
namespace BribeRio.SharedModels.Statistik
{
    public class SalesFrequencyDto
    {
        public string ArtikelNr { get; set; } = string.Empty;

        public string Bezeichnung { get; set; } = string.Empty;

        public double? DurchschnittTageZwischenVerkaeufen { get; set; }

        public DateTime? ErwarteterNaechsterVerkauf { get; set; }

        public DateTime? LetzterVerkauf { get; set; }

        public string? Produkt { get; set; }

        public int? ProduktId { get; set; }

        public string SeitTagen { get; set; } = string.Empty;

        public int TageSeitLetztemVerkauf { get; set; }

        public decimal VerkaufteMenge { get; set; }
    }
}
