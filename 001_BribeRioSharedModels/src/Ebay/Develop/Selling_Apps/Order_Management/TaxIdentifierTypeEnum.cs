/*
 * Nine kinds of tax identifier in alphabetical order, numbered from zero, so CODICE_FISCALE is the
 * default.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum TaxIdentifierTypeEnum
    {
        CODICE_FISCALE,
        CURP,
        DNI,
        NIE,
        NIF,
        NIT,
        RFC,
        RUT,
        VATIN
    }
}
