/*
 * Distinguishes products from services. Produkt at 0 is the default.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum ArtikelTyp
{
    [Description("Produkt")]
    Produkt = 0,

    [Description("Dienstleistung")]
    Dienstleistung = 1,
}
