/*
 * Defines the money accounts a payment can use, with German display text.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Numbering starts at 1, so default(Geldkonto), which is 0, names no member. Sonstiges is 99,
    /// away from the running numbers 1 to 8.
    /// </summary>
    public enum Geldkonto
    {
        [Description("Bankkonto (Hauptkonto)")] Bankkonto = 1,
        [Description("Kasse (Bargeld)")] Kasse = 2,
        [Description("PayPal Business")] PayPal = 3,
        [Description("Kreditkarte")] Kreditkarte = 4,
        [Description("Stripe")] Stripe = 5,
        [Description("Revolut Geschäftskonto")] Revolut = 6,
        [Description("Fremdkonto (z.\u202FB. Mitarbeiter)")] Fremdkonto = 7,
        [Description("Kryptowäherung")] Kryptowaehrung = 8,
        [Description("Sonstiges")] Sonstiges = 99,
    }
}
