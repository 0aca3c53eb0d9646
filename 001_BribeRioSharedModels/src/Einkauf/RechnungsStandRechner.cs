/*
 * Turns a purchase order's invoice-related columns into one RechnungsStand, which holds a state,
 * resource keys for the grid label and tooltip, and the trimmed invoice number. The entity
 * overload unpacks the order and passes its fields to the parameter overload. That overload tests
 * the conditions in a fixed order and returns at the first match: cancellation, booked state,
 * stored number, the three flags, and finally delivery status.
 */
using System;
using BribeRio.SharedModels.Rechnen;

namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Rechnet den Rechnungsstand einer Bestellung aus den dafür geführten Spalten.
    /// </summary>
    public static class RechnungsStandRechner
    {
        /// <summary>
        /// A null order yields the same empty state as a cancelled one.
        /// </summary>
        public static RechnungsStand Berechne(EinkaufBestellung bestellung) => bestellung is null
            ? RechnungsStand.Leer
            : Berechne(bestellung.StatusEnum, bestellung.BerechnetStatusEnum, bestellung.RechnungsNr, bestellung.HatBeleg, bestellung.RechnungAusstehend, bestellung.RechnungErforderlich);

        /// <summary>
        /// The first matching check decides. For example, a partly booked order with
        /// rechnungAusstehend true yields TeilweiseGebucht, and the pending flag is never read.
        /// </summary>
        public static RechnungsStand Berechne(EinkaufBestellStatus status, EinkaufBerechnetStatus berechnet, string? rechnungsNr, bool hatBeleg, bool rechnungAusstehend, bool rechnungErforderlich = true)
        {
            if (status == EinkaufBestellStatus.Storniert)
                return RechnungsStand.Leer; // hinfällig — für eine Rechnung steht bei ihr nichts

            // Null and whitespace-only numbers become "", so " " counts as no stored number in the
            // check below.
            string nummer = (rechnungsNr ?? "").Trim();

            if (berechnet == EinkaufBerechnetStatus.VollstaendigBerechnet)
                return new RechnungsStand(RechnungsLage.Gebucht, "Purchasing.Grid.InvoiceBooked", nummer, "Purchasing.Grid.InvoiceBookedTooltip");
            if (berechnet == EinkaufBerechnetStatus.TeilweiseBerechnet)
                return new RechnungsStand(RechnungsLage.TeilweiseGebucht, "Purchasing.Grid.InvoicePartlyBooked", nummer, "Purchasing.Grid.InvoicePartlyBookedTooltip");
            if (nummer.Length > 0)
                // Eine Rechnungsnummer ist hinterlegt, aber noch nicht verbucht.
                return new RechnungsStand(RechnungsLage.Hinterlegt, "Purchasing.Grid.InvoiceOnFile", nummer, "Purchasing.Grid.InvoiceOnFileTooltip");
            // A stored number still wins over this, so it shows as Hinterlegt even when no invoice
            // is required.
            if (!rechnungErforderlich)
                return new RechnungsStand(RechnungsLage.NichtErforderlich, "Purchasing.Grid.InvoiceNotRequired", "", "Purchasing.Grid.InvoiceNotRequiredTooltip");
            if (rechnungAusstehend)
                return new RechnungsStand(RechnungsLage.Folgt, "Purchasing.Grid.InvoicePending", "", "Purchasing.Grid.InvoicePendingTooltip");
            if (hatBeleg)
                return new RechnungsStand(RechnungsLage.BelegOhneNummer, "Purchasing.Grid.InvoiceDocumentOnly", "", "Purchasing.Grid.InvoiceDocumentOnlyTooltip");
            // Geliefert, keine Rechnung da — sonst ist noch alles offen.
            return status == EinkaufBestellStatus.Zugestellt
                ? new RechnungsStand(RechnungsLage.Fehlt, "Purchasing.Grid.InvoiceMissing", "", "Purchasing.Grid.InvoiceMissingTooltip")
                : new RechnungsStand(RechnungsLage.Offen, "Purchasing.Grid.InvoiceOpen", "", "Purchasing.Grid.InvoiceOpenTooltip");
        }
    }
}
