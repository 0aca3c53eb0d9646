/*
 * Pairs a module name with a count as a plain data carrier.
 */
namespace BribeRio.SharedModels
{
    public sealed class BenutzerImpactCount
    {
        public string Modul { get; set; } = string.Empty;
        public int Anzahl { get; set; }
    }
}
