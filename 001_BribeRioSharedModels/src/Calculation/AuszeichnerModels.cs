/*
 * Pricing enums: discount given as percent or as amount, and the VAT treatment category of a line.
 */
namespace BribeRio.SharedModels.Calculation;

public enum RabattModus
{
    Prozent = 0,
    Betrag = 1
}

public enum TaxCategory
{
    Normal = 0,
    Reduced = 1,
    ZeroRated = 2,
    TaxFree = 3,
    SmallBusiness = 4,
    ReverseCharge = 5,
    IntraCommunity = 6,
    Export = 7,
    NotTaxable = 8,
    OssDestination = 9,
    Hinweis = 10,
    PrivateUse = 11,
    TravelAgency = 12,
}
