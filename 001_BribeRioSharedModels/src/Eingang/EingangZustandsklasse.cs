/*
 * Condition class of a received item, with German Description labels; zero means no statement was
 * given.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Eingang
{
    public enum EingangZustandsklasse
    {
        [Description("— keine Angabe —")] OhneAngabe = 0,
        [Description("Neu")] Neu = 10,
        [Description("Gebraucht")] Gebraucht = 20,
        [Description("Defekt")] Defekt = 30,
        [Description("Unklar")] Unklar = 40,
    /// <summary>
    /// Forty-one follows Unklar directly instead of the usual step of ten, and this member carries
    /// no Description.
    /// </summary>
    Nicht_beruecksichtigen = 41,
    }
}
