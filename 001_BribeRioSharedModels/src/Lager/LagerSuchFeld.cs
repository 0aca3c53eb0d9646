/*
 * Stock search fields; Keins (0) is the default and selects no field.
 */
namespace BribeRio.SharedModels.Lager;

public enum LagerSuchFeld
{
    Keins        = 0,
    Bezeichnung  = 1,
    ArtikelNr    = 2,
    Ean          = 3,
    Barcode      = 4,
    HerstellerNr = 5,
    Kennung      = 6,
    Hersteller   = 7,
    Vaterartikel = 8
}
