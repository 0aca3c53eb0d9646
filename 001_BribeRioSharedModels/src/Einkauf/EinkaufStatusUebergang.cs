/*
 * Decides which status changes a purchase order may make and derives a target status from its line
 * quantities, with no state shared between calls. ErlaubteZiele holds the fixed transition table;
 * IstErlaubt checks only that table, while Pruefe adds end-state and quantity rules on top and
 * returns a message key on refusal. The helpers HatWareneingang, HatOffeneMenge and
 * AlleAbgeschlossen read GelieferteMenge, Menge and OffeneMenge and treat null lists or null
 * entries as absent. AusMengen proposes Geliefert or TeilweiseGeliefert purely from quantities and
 * does not consult the transition table, so callers that need both must check them separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Bestellstatus-Übergänge und -merker im Einkauf: welcher Übergang ist erlaubt,
/// was folgt aus einer Menge und was verhindert Ändern oder Löschen.
/// Rein, ohne Datenbank und Bedienoberfläche.
/// </summary>
public static class EinkaufStatusUebergang
{
    /// <summary>Ein Endzustand (Storniert/Abgeschlossen) ist unveränderlich.</summary>
    public static bool IstEndzustand(EinkaufBestellStatus status) =>
        status == EinkaufBestellStatus.Storniert ||
        status == EinkaufBestellStatus.Abgeschlossen;

    /// <summary>Bestellt oder schon hinausgegangen: die Bestellung ist beim Lieferanten.</summary>
    public static bool IstBeimLieferanten(EinkaufBestellStatus status) =>
        status == EinkaufBestellStatus.Bestellt
        || status == EinkaufBestellStatus.Angefragt
        || status == EinkaufBestellStatus.Gesendet;

    /// <summary>Alles eingegangen, aber noch nicht endgueltig abgeschlossen.</summary>
    public static bool IstVollstaendigEingegangen(EinkaufBestellStatus status) =>
        status == EinkaufBestellStatus.Geliefert
        || status == EinkaufBestellStatus.Zugestellt;

    /// <summary>Die von einem Status aus zulässigen Ziele; ein gleicher Status gilt immer.</summary>
    public static IReadOnlyList<EinkaufBestellStatus> ErlaubteZiele(EinkaufBestellStatus von) =>
        von switch
        {
            EinkaufBestellStatus.Entwurf =>
            [
                EinkaufBestellStatus.Angefragt,
                EinkaufBestellStatus.Bestellt,
                EinkaufBestellStatus.Storniert
            ],
            EinkaufBestellStatus.Angefragt =>
            [
                EinkaufBestellStatus.Entwurf,
                EinkaufBestellStatus.Bestellt,
                EinkaufBestellStatus.Storniert
            ],
            EinkaufBestellStatus.Bestellt =>
            [
                EinkaufBestellStatus.Entwurf,
                EinkaufBestellStatus.Angefragt,
                EinkaufBestellStatus.Gesendet,
                EinkaufBestellStatus.TeilweiseGeliefert,
                EinkaufBestellStatus.Geliefert,
                EinkaufBestellStatus.Zugestellt,
                EinkaufBestellStatus.Storniert
            ],
            EinkaufBestellStatus.Gesendet =>
            [
                EinkaufBestellStatus.Bestellt,
                EinkaufBestellStatus.TeilweiseGeliefert,
                EinkaufBestellStatus.Geliefert,
                EinkaufBestellStatus.Zugestellt,
                EinkaufBestellStatus.Storniert
            ],
            EinkaufBestellStatus.TeilweiseGeliefert =>
            [
                EinkaufBestellStatus.Geliefert,
                EinkaufBestellStatus.Zugestellt,
                EinkaufBestellStatus.Storniert
            ],
            EinkaufBestellStatus.Geliefert =>
            [
                EinkaufBestellStatus.Zugestellt,
                EinkaufBestellStatus.Abgeschlossen,
                EinkaufBestellStatus.Storniert
            ],
            EinkaufBestellStatus.Zugestellt =>
            [
                EinkaufBestellStatus.Geliefert,
                EinkaufBestellStatus.Abgeschlossen,
                EinkaufBestellStatus.Storniert
            ],
            _ => Array.Empty<EinkaufBestellStatus>()
        };

    /// <summary>Prüft einen Übergang ohne Kenntnis der Mengen.</summary>
    public static bool IstErlaubt(EinkaufBestellStatus von, EinkaufBestellStatus nach) =>
        von == nach || ErlaubteZiele(von).Contains(nach);

    /// <summary>
    /// Prüft einen Übergang zusätzlich gegen die Mengen des Vorgangs.
    /// </summary>
    public static EinkaufStatusPruefung Pruefe(
        EinkaufBestellStatus von,
        EinkaufBestellStatus nach,
        IReadOnlyCollection<EinkaufBestellPosition> positionen = null)
    {
        // Checked first, so keeping the same status passes even for Storniert or Abgeschlossen and
        // even with goods received.
        if (von == nach)
            return EinkaufStatusPruefung.Ja();

        // End states have no entries in the table, so this check exists only to return a more
        // specific message key than TransitionNotAllowed.
        if (IstEndzustand(von))
            return EinkaufStatusPruefung.Nein(
                von == EinkaufBestellStatus.Storniert
                    ? "Purchasing.Validation.Status.CancelledIsFinal"
                    : "Purchasing.Validation.Status.CompletedIsFinal");

        // With positionen null, no later check can refuse, so a null list leaves only this table
        // check in force.
        if (!ErlaubteZiele(von).Contains(nach))
            return EinkaufStatusPruefung.Nein("Purchasing.Validation.Status.TransitionNotAllowed");

        // Computed once and reused by the draft and the cancel rules below; for example, Bestellt
        // to Entwurf with one line at GelieferteMenge 2 passes the table but is refused here.
        bool wareneingang = HatWareneingang(positionen);
        if (wareneingang && (nach == EinkaufBestellStatus.Entwurf ||
                             nach == EinkaufBestellStatus.Angefragt))
            return EinkaufStatusPruefung.Nein(
                "Purchasing.Validation.Status.ReceivedCannotReturnToDraft");

        // Only Geliefert is guarded; Zugestellt is not checked against open quantities.
        if (nach == EinkaufBestellStatus.Geliefert && HatOffeneMenge(positionen))
            return EinkaufStatusPruefung.Nein(
                "Purchasing.Validation.Status.NotFullyReceivedYet");

        // Storniert is in every non-final table entry, so this is the rule that actually blocks
        // cancelling after any goods receipt.
        if (nach == EinkaufBestellStatus.Storniert && wareneingang)
            return EinkaufStatusPruefung.Nein(
                "Purchasing.Validation.Status.ReceivedCannotBeCancelled");

        return EinkaufStatusPruefung.Ja();
    }

    /// <summary>Hat mindestens eine Position schon einen Wareneingang?</summary>
    public static bool HatWareneingang(IReadOnlyCollection<EinkaufBestellPosition> positionen) =>
        positionen != null && positionen.Any(p => p != null && p.GelieferteMenge > 0m);

    /// <summary>Gibt es noch eine Position mit Menge und offener Restmenge?</summary>
    public static bool HatOffeneMenge(IReadOnlyCollection<EinkaufBestellPosition> positionen) =>
        positionen != null && positionen.Any(p => p != null && p.Menge > 0m && p.OffeneMenge > 0m);

    /// <summary>Sind alle Positionen mit Menge komplett geliefert?</summary>
    public static bool AlleAbgeschlossen(IReadOnlyCollection<EinkaufBestellPosition> positionen)
    {
        // A null list counts as not completed rather than vacuously completed.
        if (positionen == null)
            return false;

        // Lines with zero or negative Menge are ignored, so they can neither complete nor block
        // completion.
        var warenposten = positionen
            .Where(p => p != null && p.Menge > 0m)
            .ToList();

        // The Count check makes an empty list, or one with only zero-quantity lines, return false.
        return warenposten.Count > 0 && warenposten.All(p => p.OffeneMenge <= 0m);
    }

    /// <summary>
    /// Every status other than Storniert and Abgeschlossen, including Entwurf, is allowed to
    /// receive goods.
    /// </summary>
    public static EinkaufStatusPruefung DarfWareneingangBuchen(EinkaufBestellStatus status) =>
        status switch
        {
            EinkaufBestellStatus.Storniert =>
                EinkaufStatusPruefung.Nein(
                    "Purchasing.Validation.Status.CancelledNoGoodsReceipt"),
            EinkaufBestellStatus.Abgeschlossen =>
                EinkaufStatusPruefung.Nein(
                    "Purchasing.Validation.Status.CompletedNoGoodsReceipt"),
            _ => EinkaufStatusPruefung.Ja()
        };

    /// <summary>
    /// The goods-receipt rule is checked before the status rule, so a completed order with receipts
    /// reports HasGoodsReceipt.
    /// </summary>
    public static EinkaufStatusPruefung DarfLoeschen(
        EinkaufBestellStatus status,
        IReadOnlyCollection<EinkaufBestellPosition> positionen)
    {
        if (HatWareneingang(positionen))
            return EinkaufStatusPruefung.Nein(
                "Purchasing.Validation.Delete.HasGoodsReceipt");

        // A cancelled order without receipts is allowed, since only Abgeschlossen is refused here.
        if (status == EinkaufBestellStatus.Abgeschlossen)
            return EinkaufStatusPruefung.Nein(
                "Purchasing.Validation.Delete.CompletedOrder");

        return EinkaufStatusPruefung.Ja();
    }

    /// <summary>
    /// Ableitung des neuen Sollstatus aus den Mengen. Dienstleistungszeilen zählen nicht mit.
    /// Endzustände werden nicht angetastet. Ist alles geliefert, folgt Geliefert, bei einem
    /// Teileingang TeilweiseGeliefert; sonst bleibt der aktuelle Stand.
    /// </summary>
    public static EinkaufBestellStatus AusMengen(
        IReadOnlyCollection<EinkaufBestellPosition> positionen,
        IReadOnlySet<int> dienstleistungsProduktIds,
        EinkaufBestellStatus aktuellerStatus)
    {
        // End states are returned unchanged, and a null list means there is nothing to derive
        // from.
        if (IstEndzustand(aktuellerStatus) || positionen == null)
            return aktuellerStatus;

        // A line counts as goods if its ProduktId is zero or negative, if no service set is given,
        // or if its id is not in that set.
        var warenposten = positionen
            .Where(p => p != null
                        && (p.ProduktId <= 0
                            || dienstleistungsProduktIds == null
                            || !dienstleistungsProduktIds.Contains(p.ProduktId)))
            .ToList();

        // If every line is a service line, the current status is kept.
        if (warenposten.Count == 0)
            return aktuellerStatus;

        // Requires Menge above zero on every goods line, so a single zero-quantity goods line
        // prevents Geliefert.
        bool alleGeliefert = warenposten.All(p => p.Menge > 0m && p.OffeneMenge <= 0m);
        // Any received quantity counts, even on a line whose own Menge is zero.
        bool teilweise = warenposten.Any(p => p.GelieferteMenge > 0m);

        // For example, lines with Menge 10 and OffeneMenge 0 and with Menge 5 and OffeneMenge 0
        // give Geliefert, whatever the current non-final status is.
        if (alleGeliefert)
            return EinkaufBestellStatus.Geliefert;

        // With no receipts at all, the current status stands, so an order already marked
        // TeilweiseGeliefert is not moved back.
        if (!teilweise)
            return aktuellerStatus;

        // For example, Menge 10 with OffeneMenge 0 plus Menge 5 with GelieferteMenge 2 and
        // OffeneMenge 3 gives TeilweiseGeliefert.
        return EinkaufBestellStatus.TeilweiseGeliefert;
    }
}
