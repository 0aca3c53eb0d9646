/*
 * Three source kinds; Auszahlung, with value zero, is the default.
 */
namespace BribeRio.SharedModels.Tax.Euer.Formular;

public enum SzQuellenart2026
{
    Auszahlung,
    Zins,
    Tilgung
}
