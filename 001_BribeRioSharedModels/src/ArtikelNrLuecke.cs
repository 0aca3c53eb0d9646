/*
 * Immutable, inclusive range of free article numbers. Anzahl counts both ends, so Von 5 and Bis 7
 * give 3.
 */
namespace BribeRio.SharedModels
{
    /// <summary>
    /// Ein zusammenhängender Bereich fehlender (freier) Artikelnummern.
    /// </summary>
    public sealed class ArtikelNrLuecke
    {
        public ArtikelNrLuecke(long von, long bis)
        {
            Von = von;
            Bis = bis;
        }

        public long Von { get; }
        public long Bis { get; }

        public long Anzahl => Bis - Von + 1L;

        public bool IstEinzelne => Von == Bis;
    }
}
