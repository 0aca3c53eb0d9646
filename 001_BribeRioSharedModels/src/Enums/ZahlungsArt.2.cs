using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Art der Zahlung
/// </summary>
public enum ZahlungsArt
{
    /// <summary>
    /// Unbekannt/Nicht ermittelt
    /// </summary>
    [Description("Unbekannt")]
    Unbekannt = 0,

    /// <summary>
    /// Barzahlung
    /// </summary>
    [Description("Barzahlung")]
    Barzahlung = 1,

    /// <summary>
    /// Überweisung/Banküberweisung
    /// </summary>
    [Description("Überweisung")]
    Ueberweisung = 2,

    /// <summary>
    /// Lastschrift
    /// </summary>
    [Description("Lastschrift")]
    Lastschrift = 3,

    /// <summary>
    /// Kreditkarte
    /// </summary>
    [Description("Kreditkarte")]
    Kreditkarte = 4,

    /// <summary>
    /// PayPal
    /// </summary>
    [Description("PayPal")]
    PayPal = 5,

    /// <summary>
    /// Revolut
    /// </summary>
    [Description("Revolut")]
    Revolut = 6,

    /// <summary>
    /// Stripe
    /// </summary>
    [Description("Stripe")]
    Stripe = 7,

    /// <summary>
    /// Kryptowährung
    /// </summary>
    [Description("Kryptowährung")]
    Kryptowaehrung = 7,

    /// <summary>
    /// eBay (ein Ausstellungsweg, nicht ein Zahlungsmittel)
    /// </summary>
    [Description("eBay")]
    eBay = 8,

    /// <summary>
    /// Sonstige
    /// </summary>
    [Description("Sonstige")]
    Sonstige = 99
}
