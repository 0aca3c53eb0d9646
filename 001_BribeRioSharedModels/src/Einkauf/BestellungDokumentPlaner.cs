/*
 * Decides whether a purchase-order document may be issued and, if so, which print version it gets
 * and whether an earlier document is reused. Plane rejects cancelled orders and orders with
 * neither positions nor a gross sum. It starts at version 1 when no document exists and otherwise
 * builds on the highest existing version. IstNachweisGeschuetzt chooses between a fresh version
 * and reuse. Callers act on the returned BestellDokumentPlan.
 */
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>Ein bereits vorhandenes Dokument für dieselbe Bestellung.</summary>
public sealed class VorhandenerBeleg
{
    public int DokumentId { get; init; }

    public int DruckVersion { get; init; }
}

/// <summary>
/// Das Ergebnis der Dokumentausstellung.
/// </summary>
public sealed class BestellDokumentPlan
{
    public bool DarfAusstellen { get; init; }

    /// <summary>Lokalisierungsschlüssel des Ablehnungsgrunds.</summary>
    public string AblehnungsSchluessel { get; init; } = "";

    public int DruckVersion { get; init; }

    /// <summary>Ob eine neue Druckversion ausgestellt wird.</summary>
    public bool NeueVersion { get; init; }

    /// <summary>
    /// Set only when the plan reuses the latest existing document; it stays null for new versions
    /// and for rejections.
    /// </summary>
    public int? VorhandenesDokumentId { get; init; }

    public static BestellDokumentPlan Nein(string schluessel) => new() { DarfAusstellen = false, AblehnungsSchluessel = schluessel };
}

/// <summary>
/// Bei geschützten Status bleibt jede Ausstellung als Nachweis erhalten; ein
/// früher ausgestelltes Dokument wird dann nicht überschrieben, sondern eine
/// neue Druckversion angelegt.
/// </summary>
public static class BestellungDokumentPlaner
{
    public static bool IstNachweisGeschuetzt(EinkaufBestellStatus status) =>
        status == EinkaufBestellStatus.Bestellt ||
        status == EinkaufBestellStatus.Gesendet ||
        status == EinkaufBestellStatus.TeilweiseGeliefert ||
        status == EinkaufBestellStatus.Geliefert ||
        status == EinkaufBestellStatus.Zugestellt ||
        status == EinkaufBestellStatus.Reklamation ||
        status == EinkaufBestellStatus.Abgeschlossen;

    public static BestellDokumentPlan Plane(
        EinkaufBestellStatus status,
        int anzahlPositionen,
        decimal bruttoSumme,
        IEnumerable<VorhandenerBeleg>? vorhandene = null)
    {
        if (status == EinkaufBestellStatus.Storniert)
        {
            return BestellDokumentPlan.Nein("Purchasing.Validation.Document.CancelledOrder");
        }

        // Both values must be non-positive to reject, so zero positions with a gross sum of 12.50
        // still pass.
        if (anzahlPositionen <= 0 && bruttoSumme <= 0m)
        {
            return BestellDokumentPlan.Nein("Purchasing.Validation.Document.NothingToPrint");
        }

        var belege = (vorhandene ?? Enumerable.Empty<VorhandenerBeleg>())
            .Where(b => b != null)
            .ToList();
        if (belege.Count == 0)
        {
            return new BestellDokumentPlan { DarfAusstellen = true, DruckVersion = 1, NeueVersion = true };
        }

        // The highest print version wins. Among equal versions the first in input order is kept,
        // because OrderByDescending is stable.
        var letzter = belege.OrderByDescending(b => b.DruckVersion).First();
        // Example with existing versions 1 and 3: a protected status such as Gesendet yields
        // version 4 as a new document, while a status outside this list reuses the document that
        // carries version 3.
        if (IstNachweisGeschuetzt(status))
        {
            return new BestellDokumentPlan
            {
                DarfAusstellen = true,
                DruckVersion = letzter.DruckVersion + 1,
                NeueVersion = true,
            };
        }

        return new BestellDokumentPlan
        {
            DarfAusstellen = true,
            DruckVersion = letzter.DruckVersion,
            NeueVersion = false,
            VorhandenesDokumentId = letzter.DokumentId,
        };
    }
}
