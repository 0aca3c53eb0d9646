/*
 * Decides for a supplier order whether an existing incoming invoice is linked, a new one is
 * created or nothing happens. Plane first checks the order, its invoice number and its amount. It
 * then looks at the supplier's non-cancelled documents, and an existing link stops it. A unique
 * number match among unlinked documents is linked through EingangsrechnungVerknuepfung.Vorschlag,
 * and any other number match is treated as ambiguous.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>Ergebnis von <see cref="EingangsrechnungAutoAnlage.Plane"/>.</summary>
public sealed class EingangsrechnungAnlagePlan
{
    public EingangsrechnungAktion Aktion { get; init; }

    /// <summary>Lokalisierungsschlüssel des Grunds.</summary>
    public string GrundSchluessel { get; init; } = string.Empty;

    /// <summary>
    /// Set only for Verknuepfen and holds the document to link.
    /// </summary>
    public BelegModel? Beleg { get; init; }

    public static EingangsrechnungAnlagePlan Nichts(string grund) => new()
    {
        Aktion = EingangsrechnungAktion.Nichts,
        GrundSchluessel = grund
    };
}

/// <summary>
/// Entscheidet, ob zu einer Lieferantenbestellung eine vorhandene
/// Eingangsrechnung verknüpft, eine neue angelegt oder nichts getan wird.
/// </summary>
public static class EingangsrechnungAutoAnlage
{
    public static EingangsrechnungAnlagePlan Plane(
        EinkaufBestellung bestellung,
        IEnumerable<BelegModel> belegeDesLieferanten)
    {
        if (bestellung == null || bestellung.Id <= 0)
        {
            return EingangsrechnungAnlagePlan.Nichts("Purchasing.AutoInvoice.Reason.NoOrder");
        }

        var nummer = (bestellung.RechnungsNr ?? string.Empty).Trim();
        if (nummer.Length == 0)
        {
            return EingangsrechnungAnlagePlan.Nichts("Purchasing.AutoInvoice.Reason.NoInvoiceNumber");
        }

        // Eine Bestellung ohne Betrag bekommt keine Rechnung.
        if (bestellung.NettoSumme <= 0m && bestellung.BruttoSumme <= 0m)
        {
            return EingangsrechnungAnlagePlan.Nichts("Purchasing.AutoInvoice.Reason.NoAmount");
        }

        var vorhandene = (belegeDesLieferanten ?? Enumerable.Empty<BelegModel>()).Where(b => b != null && !b.IstStorniert).ToList();

        // Schon da?
        if (vorhandene.Any(b => b.EinkaufBestellungId == bestellung.Id))
        {
            return EingangsrechnungAnlagePlan.Nichts("Purchasing.AutoInvoice.Reason.AlreadyLinked");
        }

        // Documents linked to another order (ID above 0) are excluded here, but they still count
        // in the ambiguity check below.
        var treffer = EingangsrechnungVerknuepfung.Vorschlag(vorhandene.Where(b => !(b.EinkaufBestellungId > 0)).ToList(), nummer);
        // Two unlinked documents numbered "RE 100" against the order number "re100" give Vorschlag
        // no unique hit. GleicheNummer still matches, so the result is Ambiguous instead of
        // Anlegen.
        return treffer != null
            ? new EingangsrechnungAnlagePlan { Aktion = EingangsrechnungAktion.Verknuepfen, Beleg = treffer, GrundSchluessel = "Purchasing.AutoInvoice.Reason.FoundExisting" }
            : vorhandene.Any(b => GleicheNummer(b.ExterneRechnungsNr, nummer))
                ? EingangsrechnungAnlagePlan.Nichts("Purchasing.AutoInvoice.Reason.Ambiguous")
                : new EingangsrechnungAnlagePlan { Aktion = EingangsrechnungAktion.Anlegen, GrundSchluessel = "Purchasing.AutoInvoice.Reason.Missing" };
    }

    private static bool GleicheNummer(string a, string b)
    {
        a = Ohne(a);
        b = Ohne(b);
        // Two empty numbers never count as equal.
        return a.Length > 0 && a == b;
    }

    /// <summary>
    /// Removes all whitespace and lowercases, so "RE 100" equals "re100" while "RE-100" does not.
    /// </summary>
    private static string Ohne(string text) =>
        string.IsNullOrWhiteSpace(text) ? string.Empty : new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
}
