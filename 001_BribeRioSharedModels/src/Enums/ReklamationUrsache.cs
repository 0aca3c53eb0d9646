/*
 * Lists the causes a complaint can be attributed to, with explicit values 0 to 6 and German
 * display labels in Description attributes, e.g. Kundenverursachung shows as „Vom Kunden
 * verursacht“.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum ReklamationUrsache
{
    [Description("Eigener Fehler")]
    EigenerFehler = 0,

    [Description("Lieferantenfehler")]
    Lieferantenfehler = 1,

    [Description("Herstellerfehler")]
    Herstellerfehler = 2,

    [Description("Transportschaden")]
    Transportschaden = 3,

    [Description("Vom Kunden verursacht")]
    Kundenverursachung = 4,

    [Description("Bedienfehler")]
    Bedienfehler = 5,

    [Description("Ungeklärt")]
    Ungeklaert = 6,
}
