
namespace BribeRio.SharedModels.Mahnwesen
{
    public class MahnRegel
    {
        public string KundenSegment { get; set; } = string.Empty;

        public int Stufe { get; set; }

        /// <summary>
        /// TageNachFaelligkeit counts from the due date; TageNachVorstufe is the gap to the
        /// previous stage and stays 0 for stage 1. Standardleiter with 14, 7 and 7 places the
        /// stages at 14, 21 and 28 days.
        /// </summary>
        public int TageNachFaelligkeit { get; set; }

        public int TageNachVorstufe { get; set; }

        /// <summary>
        /// Standardleiter leaves ZinsenGesetzlich false and ZinsSatzProJahr at 0, so its rules
        /// carry no interest settings unless they are set afterwards.
        /// </summary>
        public bool ZinsenGesetzlich { get; set; }

        public decimal ZinsSatzProJahr { get; set; }

        public int FristTage { get; set; }

        public decimal Gebuehr { get; set; }

        /// <summary>
        /// Die Standardleiter für ein Kundensegment: Erinnerung nach den Tagen ab Fälligkeit, die zweite und
        /// dritte Mahnung jeweils im Abstand zur Vorstufe, mit Gebühr und Frist je Stufe.
        /// </summary>
        public static List<MahnRegel> Standardleiter(
            int tageBisErinnerung, int abstandMahnung2, int abstandMahnung3, string kundenSegment,
            decimal gebuehrErinnerung, decimal gebuehrMahnung2, decimal gebuehrMahnung3,
            int fristErinnerung, int fristMahnung2, int fristMahnung3)
            => new()
            {
                new MahnRegel { KundenSegment = kundenSegment, Stufe = 1, TageNachFaelligkeit = tageBisErinnerung, Gebuehr = gebuehrErinnerung, FristTage = fristErinnerung },
                new MahnRegel { KundenSegment = kundenSegment, Stufe = 2, TageNachFaelligkeit = tageBisErinnerung + abstandMahnung2, TageNachVorstufe = abstandMahnung2, Gebuehr = gebuehrMahnung2, FristTage = fristMahnung2 },
                new MahnRegel { KundenSegment = kundenSegment, Stufe = 3, TageNachFaelligkeit = tageBisErinnerung + abstandMahnung2 + abstandMahnung3, TageNachVorstufe = abstandMahnung3, Gebuehr = gebuehrMahnung3, FristTage = fristMahnung3 },
            };
    }
}
