
namespace BribeRio.SharedModels
{
    /// <summary>
    /// Betrag is optional, and every string field starts empty, never null.
    /// </summary>
    public class Befund
    {
        public string Id { get; set; } = string.Empty;

        public string Bereich { get; set; } = string.Empty;

        public decimal? Betrag { get; set; }

        public string Dringlichkeit { get; set; } = string.Empty;

        public string Sicherheit { get; set; } = string.Empty;

        public string Stand { get; set; } = string.Empty;
    }
}
