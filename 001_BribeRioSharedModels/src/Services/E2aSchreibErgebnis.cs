
/*
 * Result of a write, with two flags and a marker string that starts empty rather than null.
 */
namespace BribeRio.SharedModels.Services
{
    public class E2aSchreibErgebnis
    {
        public bool Erfolgreich { get; set; }

        public bool Nebenlaeufigkeitskonflikt { get; set; }

        public string NeueMarke { get; set; } = string.Empty;
    }
}
