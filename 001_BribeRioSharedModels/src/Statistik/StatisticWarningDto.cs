
/*
 * One statistics warning: its kind, label, message, an optional product id and an integer
 * severity; the text fields start empty.
 */
namespace BribeRio.SharedModels.Statistik
{
    public class StatisticWarningDto
    {
        public StatistikWarnungArt Art { get; set; }

        public string Bezeichnung { get; set; } = string.Empty;

        public string Meldung { get; set; } = string.Empty;

        public int? ProduktId { get; set; }

        public int Schweregrad { get; set; }
    }
}
