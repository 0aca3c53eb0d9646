
/*
 * One match entry: its kind, the incoming image and an optional existing image.
 */
namespace BribeRio.SharedModels
{
    public class ProduktBildAbgleichPosten
    {
        public ProduktBildAbgleichArt Art { get; set; }

        public ProduktBild Eingehend { get; set; }

        public ProduktBild? Vorhanden { get; set; }
    }
}
