/*
 * Processing requested for a received item, in steps of ten with German Description labels; the
 * catch-all Sonstiges sits apart at ninety.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Eingang
{
    public enum EingangGewuenschteBearbeitung
    {
        /// <summary>
        /// Zero is Keine and is labelled as still open, so an unset value means no processing has
        /// been chosen yet.
        /// </summary>
        [Description("— noch offen —")] Keine = 0,
        [Description("Prüfung / Diagnose")] Pruefung = 10,
        [Description("Reparatur")] Reparatur = 20,
        [Description("Wartung")] Wartung = 30,
        [Description("Reklamation / Garantie")] ReklamationGarantie = 40,
        [Description("Rücksendung an Kunden")] RuecksendungAnKunden = 50,
        [Description("Austauschteil")] Austauschteil = 60,
        [Description("Defekt-Retoure")] DefektRetoure = 70,
        [Description("Sonstiges")] Sonstiges = 90
    }
}
