/*
 * Lists the allowed string keys for a payment's date source and account choice, and a limit of
 * 100. It also gives the fixed list of payment-method labels.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

public static class EingangsbelegZahlungKi
{
    public const int HoechstBelege = 100;

    public const string DatumBeleg = "beleg";

    public const string DatumFaellig = "faellig";
    public const string DatumFest = "fest";

    public const string KontoAuto = "auto";

    public const string KontoBank = "bank";
    public const string KontoPaypal = "paypal";
    public const string KontoOhne = "ohne";

    /// <summary>
    /// Holds the three date-source constants in declaration order.
    /// </summary>
    public static IReadOnlyList<string> Datumsquellen { get; } = new[] { DatumBeleg, DatumFaellig, DatumFest };

    public static IReadOnlyList<string> Konten { get; } = new[] { KontoAuto, KontoBank, KontoPaypal, KontoOhne };

    /// <summary>
    /// These labels are literals without matching constants, so they must be matched by their exact
    /// text, umlauts included.
    /// </summary>
    public static IReadOnlyList<string> Zahlungsarten { get; } =
        new[] { "Barzahlung", "Überweisung", "Lastschrift", "Kreditkarte",
                "PayPal", "Revolut", "Stripe", "Kryptowährung", "Sonstige" };
}
