/*
 * Payment enums: allocation kind, direction, source, transaction status, date quality, and the
 * action taken for a full payment.
 */
namespace BribeRio.SharedModels.Buchhaltung;

public enum PaymentAllocationType
{
    Zahlung = 1,
    Gutschrift = 2,
    Skonto = 3,
    Gebuehr = 4,
    Rueckzahlung = 5,
    Forderungsminderung = 6,

    /// <summary>
    /// Unassigned sits at 9, apart from the real allocation kinds 1 to 6.
    /// </summary>
    NochNichtZugeordnet = 9
}

public enum PaymentDirection
{
    Eingang = 1,
    Ausgang = 2
}

public enum PaymentSource
{
    Manuell = 1,
    Bank = 2,
    PayPal = 3,
    Stripe = 4,
    Lastschrift = 5,
    Bar = 6,

    /// <summary>
    /// Sources from 90 up sit apart from the live channels 1 to 6.
    /// </summary>
    LegacyBackfill = 90,
    Altledgerspiegel = 93,
}

public enum PaymentTransactionStatus
{
    Erfasst = 1,
    Bestaetigt = 2,
    Storniert = 3,

    PruefungNoetig = 4
}

public enum DatumsGuete
{
    Bestaetigt = 1,
    Abgeleitet = 2,
    Unbekannt = 3
}

public enum VollzahlungAktion
{
    BereitsAusgeglichen,
    BelegNichtGespeichert,
    OffenenBetragErfassen
}
