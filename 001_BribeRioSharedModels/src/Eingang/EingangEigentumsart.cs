/*
 * Ownership of a received item, in steps of ten, with a Description text for display; zero means
 * still unresolved.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Eingang
{
    public enum EingangEigentumsart
    {
        [Description("— ungeklärt —")] Ungeklaert = 0,
        [Description("Firma")] Firma = 10,
        [Description("Kunde")] Kunde = 20,
        [Description("Lieferant")] Lieferant = 30,
        [Description("Leihgabe")] Leihgabe = 40,
        [Description("Drittpartei")] Drittpartei = 50
    }
}
