using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Ergebnis der Lückenanalyse unter bestehenden, rein numerischen Artikelnummern.
    /// </summary>
    public sealed class ArtikelNrLueckenErgebnis
    {
        /// <summary>
        /// Holds at most maxBereiche ranges, in ascending order. It stays empty when no numeric
        /// numbers exist or none are missing.
        /// </summary>
        public IReadOnlyList<ArtikelNrLuecke> Bereiche { get; init; } =
            Array.Empty<ArtikelNrLuecke>();

        /// <summary>Anzahl aller freien Lücken (auch die nicht explizit gelistet sind, falls begrenzt).</summary>
        public int BereicheGesamt { get; init; }

        /// <summary>Kumulierte Anzahl freier Nummern über alle Lücken.</summary>
        public long FreieNummernGesamt { get; init; }

        /// <summary>Höchste vergebene Nummer (null wenn keine numerischen Artikelnummern existieren).</summary>
        public long? HoechsteVergebene { get; init; }
    }
}
