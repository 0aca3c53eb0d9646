/*
 * Enums for where a receipt's claim amount came from, how line items reconcile with totals, and
 * which line value anchors the calculation.
 */
namespace BribeRio.SharedModels.Buchhaltung;

public enum BelegForderungQuelle
{
    Kopf,
    Schnappschuss,
    NichtBestimmbar,
}

public enum BelegBetragAbgleichStatus
{
    KeinePositionen,
    Konsistent,
    Abweichung,
}

public enum BelegZeilenAnker
{
    Stueckpreis,
    ZeilenNetto,
    ZeilenBrutto,
}
