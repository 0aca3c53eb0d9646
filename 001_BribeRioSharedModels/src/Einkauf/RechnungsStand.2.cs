namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Die Lage der Rechnung zu einer Bestellung.
/// </summary>
public enum RechnungsLage
{
    /// <summary>
    /// Keine Anzeige, etwa bei einer stornierten Bestellung.
    /// </summary>
    Unbekannt,

    /// <summary>
    /// Vollstaendig berechnet.
    /// </summary>
    Gebucht,

    /// <summary>
    /// Teilweise berechnet.
    /// </summary>
    TeilweiseGebucht,

    /// <summary>
    /// Eine Rechnungsnummer ist hinterlegt.
    /// </summary>
    Hinterlegt,

    /// <summary>
    /// Ein Beleg liegt vor, aber keine Nummer.
    /// </summary>
    BelegOhneNummer,

    /// <summary>
    /// Die Rechnung steht noch aus.
    /// </summary>
    Folgt,

    /// <summary>
    /// Zugestellt, aber weder Beleg noch Nummer.
    /// </summary>
    Fehlt,

    /// <summary>
    /// Noch offen.
    /// </summary>
    Offen,

    /// <summary>
    /// Fuer diese Bestellung ist keine Rechnung erforderlich.
    /// </summary>
    NichtErforderlich,

    TeilweiseVerfuegbar,
}

/// <summary>
/// Die Anzeige der Rechnungsspalte: Lage, Textschluessel, Zusatz und Hinweis.
/// </summary>
public sealed class RechnungsStand
{
    public RechnungsStand(RechnungsLage lage, string? textSchluessel, string? zusatz, string? hinweisSchluessel)
    {
        Lage = lage;
        TextSchluessel = textSchluessel ?? "";
        Zusatz = zusatz ?? "";
        HinweisSchluessel = hinweisSchluessel ?? "";
    }

    public RechnungsLage Lage { get; }

    public string TextSchluessel { get; }

    public string Zusatz { get; }

    public string HinweisSchluessel { get; }

    public bool Sichtbar => Lage != RechnungsLage.Unbekannt;

    /// <summary>
    /// This lists the states in which a booked invoice or a recorded invoice number exists.
    /// </summary>
    public bool HatRechnung => Lage is RechnungsLage.Gebucht or RechnungsLage.TeilweiseGebucht or RechnungsLage.Hinterlegt;

    public bool HatZusatz => Zusatz.Length > 0;

    public static RechnungsStand Leer { get; } = new RechnungsStand(RechnungsLage.Unbekannt, "", "", "");
}

/// <summary>
/// Berechnet die Rechnungslage einer Bestellung, damit Spalte und Hinweis
/// derselben Regel folgen.
/// </summary>
public static class RechnungsStandRechner
{
    /// <summary>
    /// Die Lage einer Bestellung.
    /// </summary>
    public static RechnungsStand Berechne(EinkaufBestellung bestellung)
    {
        if (bestellung is not null)
        {
            return Berechne(
                bestellung.StatusEnum,
                bestellung.BerechnetStatusEnum,
                bestellung.RechnungsNr,
                bestellung.HatBeleg,
                bestellung.RechnungAusstehend,
                bestellung.RechnungErforderlich);
        }

        return RechnungsStand.Leer;
    }

    /// <summary>
    /// Die Lage aus den einzelnen Bestellfeldern. Reihenfolge: berechnet vor
    /// Nummer vor "nicht erforderlich" vor "ausstehend" vor Beleg.
    /// </summary>
    public static RechnungsStand Berechne(
        EinkaufBestellStatus status,
        EinkaufBerechnetStatus berechnet,
        string? rechnungsNr,
        bool hatBeleg,
        bool rechnungAusstehend,
        bool rechnungErforderlich = true)
    {
        // Cancelled orders show nothing, whatever the other fields say.
        if (status == EinkaufBestellStatus.Storniert)
        {
            return RechnungsStand.Leer;
        }

        // The trimmed number also goes into the Zusatz of the booked states, so it is empty when
        // no number is stored.
        string nr = (rechnungsNr ?? "").Trim();
        if (berechnet == EinkaufBerechnetStatus.VollstaendigBerechnet)
        {
            return new RechnungsStand(
                RechnungsLage.Gebucht,
                "Purchasing.Grid.InvoiceBooked",
                nr,
                "Purchasing.Grid.InvoiceBookedTooltip");
        }

        if (berechnet == EinkaufBerechnetStatus.TeilweiseBerechnet)
        {
            return new RechnungsStand(
                RechnungsLage.TeilweiseGebucht,
                "Purchasing.Grid.InvoicePartlyBooked",
                nr,
                "Purchasing.Grid.InvoicePartlyBookedTooltip");
        }

        if (nr.Length > 0)
        {
            return new RechnungsStand(
                RechnungsLage.Hinterlegt,
                "Purchasing.Grid.InvoiceOnFile",
                nr,
                "Purchasing.Grid.InvoiceOnFileTooltip");
        }

        // Not required is checked after the number, so a stored number is still shown.
        if (!rechnungErforderlich)
        {
            return new RechnungsStand(
                RechnungsLage.NichtErforderlich,
                "Purchasing.Grid.InvoiceNotRequired",
                "",
                "Purchasing.Grid.InvoiceNotRequiredTooltip");
        }

        if (rechnungAusstehend)
        {
            return new RechnungsStand(
                RechnungsLage.Folgt,
                "Purchasing.Grid.InvoicePending",
                "",
                "Purchasing.Grid.InvoicePendingTooltip");
        }

        if (hatBeleg)
        {
            return new RechnungsStand(
                RechnungsLage.BelegOhneNummer,
                "Purchasing.Grid.InvoiceDocumentOnly",
                "",
                "Purchasing.Grid.InvoiceDocumentOnlyTooltip");
        }

        // Delivered with nothing on file counts as missing; other statuses are only open.
        if (status == EinkaufBestellStatus.Zugestellt)
        {
            return new RechnungsStand(
                RechnungsLage.Fehlt,
                "Purchasing.Grid.InvoiceMissing",
                "",
                "Purchasing.Grid.InvoiceMissingTooltip");
        }

        return new RechnungsStand(
            RechnungsLage.Offen,
            "Purchasing.Grid.InvoiceOpen",
            "",
            "Purchasing.Grid.InvoiceOpenTooltip");
    }
}
