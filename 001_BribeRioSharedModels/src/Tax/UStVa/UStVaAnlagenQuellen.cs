using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax.UStVa
{
    /// <summary>
    /// Belege, die für einen Formularstand auf Anlagennutzung geprüft wurden, samt aufgetretener Fehler.
    /// </summary>
    public sealed class UStVaAnlagenQuellen
    {
        /// <summary>
        /// Init-only, so the lists can be filled but not replaced after construction.
        /// </summary>
        public List<BelegModel> Belege { get; init; } = new();
        public List<string> Fehler { get; init; } = new();
    }
}
