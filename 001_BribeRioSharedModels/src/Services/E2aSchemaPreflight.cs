/*
 * Holds the data for the schema pre-check and its verdict. E2aSchemaBefund collects what was found
 * about the schema: row-version column, position column, tables and columns. E2aPreflightUrteil
 * carries blockers with their UI messages, notes, and flags for writing and reading.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Services
{
    public sealed class E2aSchemaBefund
    {
        public bool RowVerVorhanden { get; set; }
        public string RowVerTyp { get; set; }
        public bool RowVerNotNull { get; set; }
        public string Positionsspalte { get; set; }
        public List<string> VorhandeneTabellen { get; set; } = new List<string>();
        public List<string> DokumenteSpalten { get; set; } = new List<string>();
        public List<string> FirmenSpalten { get; set; } = new List<string>();
    }

    public sealed class E2aPreflightUrteil
    {
        public List<string> Blocker { get; } = new List<string>();
        public List<E2aUiMeldung> BlockerUi { get; } = new List<E2aUiMeldung>();
        public List<string> Hinweise { get; } = new List<string>();
        public bool ApplyErlaubt { get; set; }
        public bool LesenErlaubt { get; set; }
        /// <summary>
        /// Starts with the apply status and appends blockers and notes joined with " · ", leaving
        /// out empty sections. Apply false with the single blocker "X" gives "Apply BLOCKIERT.
        /// Blocker: X".
        /// </summary>
        public string AlsText()
        {
            return (ApplyErlaubt ? "Apply erlaubt." : "Apply BLOCKIERT.") +
                (Blocker.Count > 0 ? " Blocker: " + string.Join(" · ", Blocker) : "") +
                (Hinweise.Count > 0 ? " Hinweise: " + string.Join(" · ", Hinweise) : "");
        }
    }
}
