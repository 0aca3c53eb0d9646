
namespace BribeRio.SharedModels.Mahnwesen
{
    public class MahnRegel
    {
        public string KundenSegment { get; set; } = string.Empty;

        public int Stufe { get; set; }

        public byte TageNachFaelligkeit { get; set; }

        public double TageNachVorstufe { get; set; }

        public bool ZinsenGesetzlich { get; set; }

        public decimal ZinsSatzProJahr { get; set; }
    }
}
