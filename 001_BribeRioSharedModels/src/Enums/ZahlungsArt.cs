/*
 * Payment methods with explicit values; Unbekannt is 0 and so is what an unset field holds, and
 * Sonstige is 99, leaving a gap after eBay (8).
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum ZahlungsArt
{
    [Description("Unbekannt")]
    Unbekannt = 0,

    [Description("Barzahlung")]
    Barzahlung = 1,

    [Description("Überweisung")]
    Ueberweisung = 2,

    [Description("Lastschrift")]
    Lastschrift = 3,

    [Description("Kreditkarte")]
    Kreditkarte = 4,

    [Description("PayPal")]
    PayPal = 5,

    [Description("Revolut")]
    Revolut = 6,

    [Description("Stripe")]
    Stripe = 7,

    [Description("Kryptowährung")]
    Kryptowaehrung = 7,

    [Description("eBay")]
    eBay = 8,

    [Description("Sonstige")]
    Sonstige = 99
}
