using BribeRio.SharedModels.Eingang;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Der Wareneingangszustand einer Bestellung, aus ihren Mengen gerechnet.
/// </summary>
public sealed class WareneingangStand
{
    /// <summary>
    /// Shared empty state; its TextSchluessel is empty because HatBestellmengen is false.
    /// </summary>
    public static readonly WareneingangStand Leer = new(0, 0, 0, 0, 0);

    public WareneingangStand(decimal bestellt, decimal gebucht, decimal storniert, decimal offen, decimal angenommen)
    {
        Bestellt = bestellt;
        Gebucht = gebucht;
        Storniert = storniert;
        Offen = offen;
        Angenommen = angenommen;
    }

    public decimal Bestellt { get; }
    public decimal Gebucht { get; }
    public decimal Storniert { get; }
    /// <summary>Noch offene Menge der Bestellpositionen.</summary>
    public decimal Offen { get; }
    /// <summary>Erfasst, aber noch nicht gebucht.</summary>
    public decimal Angenommen { get; }

    /// <summary>Gibt es überhaupt bestellte Mengen?</summary>
    public bool HatBestellmengen => Bestellt > 0;

    /// <summary>Die erwartete Menge — bestellt, abzüglich Storno.</summary>
    public decimal Erwartet => Bestellt - Storniert;

    /// <summary>Manches da, aber nicht alles.</summary>
    public bool IstTeilweiseZugestellt
        => Angenommen > 0 && Erwartet > 0 && Angenommen < Erwartet;

    /// <summary>Alles Erwartete erfasst.</summary>
    public bool IstVollstaendigZugestellt
        => Angenommen > 0 && Erwartet > 0 && Angenommen >= Erwartet;

    /// <summary>Mehr angenommen als gebucht.</summary>
    public bool IstBereitZumBuchen => Angenommen > Gebucht;

    /// <summary>Der Zustand rund um die gebuchte Menge.</summary>
    public bool IstTeilweiseGebucht => Gebucht > 0 && Offen > 0;
    /// <summary>
    /// Uses the open quantity, not received quantities, so an order with nothing open counts as
    /// booked even if Angenommen is zero.
    /// </summary>
    public bool IstVollstaendigGebucht => HatBestellmengen && Offen <= 0;

    /// <summary>
    /// Leer, wenn keine Bestellmengen bekannt sind.
    /// </summary>
    public string TextSchluessel
    {
        get
        {
            // Checks run from most to least settled; the first match wins. Example: bestellt 10,
            // storniert 0, angenommen 4, gebucht 2 gives PartiallyArrivedUnbooked, not
            // PartiallyBooked.
            if (IstVollstaendigGebucht) return "Purchasing.GoodsReceiptState.Booked";
            if (IstBereitZumBuchen && IstTeilweiseZugestellt) return "Purchasing.GoodsReceiptState.PartiallyArrivedUnbooked";
            if (IstBereitZumBuchen) return "Purchasing.GoodsReceiptState.ReadyToBook";
            if (IstTeilweiseGebucht) return "Purchasing.GoodsReceiptState.PartiallyBooked";
            if (IstTeilweiseZugestellt) return "Purchasing.GoodsReceiptState.PartiallyArrived";
            // Without ordered quantities nothing is shown, even if receipts exist.
            return HatBestellmengen ? "Purchasing.GoodsReceiptState.Outstanding" : "";
        }
    }
}
