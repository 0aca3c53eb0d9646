/*
 * Seller details an e-invoice can carry: contact point, phone or email.
 */
namespace BribeRio.SharedModels.Services.ERechnung;

public enum ERechnungVerkaeuferAngabe
{
    Kontaktstelle,
    Telefon,
    Email
}
