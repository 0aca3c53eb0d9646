using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Was beim Buchen eines Wareneingangs mit der Eingangsrechnung passiert.
/// </summary>
public sealed class EingangsrechnungAnlagePlan
{
    public EingangsrechnungAktion Aktion { get; init; }

    /// <summary>Die zu verknuepfende Rechnung — gesetzt bei <see cref="EingangsrechnungAktion.Verknuepfen"/>.</summary>
    public BelegModel? Beleg { get; init; }

    public static EingangsrechnungAnlagePlan Nichts(string grund) => new()
    {
        Aktion = EingangsrechnungAktion.Nichts,
        GrundSchluessel = grund
    };

    /// <summary>Der Grund als Uebersetzungsschluessel.</summary>
    public string GrundSchluessel { get; init; } = string.Empty;
}

/// <summary>
/// Entscheidet, ob zu einer Bestellung eine Eingangsrechnung angelegt, eine vorhandene
/// verknuepft oder nichts getan wird.
/// </summary>
public static class EingangsrechnungAutoAnlage
{
    public static EingangsrechnungAnlagePlan Plane(
        EinkaufBestellung? bestellung,
        IEnumerable<BelegModel> belegeDesLieferanten)
    {
        // An unsaved order with id 0 or less is treated like no order at all.
        if (bestellung == null || bestellung.Id <= 0)
            return EingangsrechnungAnlagePlan.Nichts("Purchasing.AutoInvoice.Reason.NoOrder");

        // Ohne Rechnungsnummer an der Bestellung wird nichts angelegt.
        var nummer = (bestellung.RechnungsNr ?? string.Empty).Trim();
        if (nummer.Length == 0)
            return EingangsrechnungAnlagePlan.Nichts("Purchasing.AutoInvoice.Reason.NoInvoiceNumber");

        // Ohne Betrag kann es keine Rechnung sein.
        if (bestellung.NettoSumme <= 0m && bestellung.BruttoSumme <= 0m)
            return EingangsrechnungAnlagePlan.Nichts("Purchasing.AutoInvoice.Reason.NoAmount");

        // Cancelled invoices are ignored, both for the already-linked check and when searching by
        // number.
        var alle = (belegeDesLieferanten ?? Array.Empty<BelegModel>())
            .Where(b => b != null && !b.IstStorniert)
            .ToList();

        // Schon eine Rechnung an dieser Bestellung?
        if (alle.Any(b => b.EinkaufBestellungId == bestellung.Id))
            return EingangsrechnungAnlagePlan.Nichts("Purchasing.AutoInvoice.Reason.AlreadyLinked");

        // Die Rechnung mit derselben Nummer ist schon da — nur anhaengen.
        var vorhanden = EingangsrechnungVerknuepfung.Vorschlag(alle, nummer);
        // Only a single match is linked; Vorschlag returns null when two invoices carry the same
        // number.
        if (vorhanden != null)
            return new EingangsrechnungAnlagePlan
            {
                Aktion = EingangsrechnungAktion.Verknuepfen,
                Beleg = vorhanden,
                GrundSchluessel = "Purchasing.AutoInvoice.Reason.FoundExisting"
            };

        // Gibt es die Nummer, aber nicht eindeutig, wird nichts angelegt.
        if (alle.Any(b => GleicheNummer(b.ExterneRechnungsNr, nummer)))
            return EingangsrechnungAnlagePlan.Nichts("Purchasing.AutoInvoice.Reason.Ambiguous");

        return new EingangsrechnungAnlagePlan
        {
            Aktion = EingangsrechnungAktion.Anlegen,
            GrundSchluessel = "Purchasing.AutoInvoice.Reason.Missing"
        };
    }

    private static bool GleicheNummer(string? a, string b)
    {
        // Vergleich ohne Leerraum und ohne Gross-/Kleinschreibung. Leere duerfen nie gleich sein.
        var x = Ohne(a);
        // An empty left side never counts as equal, so invoices without an external number never
        // block creation.
        return x.Length > 0 && x == Ohne(b);
    }

    /// <summary>
    /// Spaces and case are ignored: "RE 12a" and "re12A" compare equal.
    /// </summary>
    private static string Ohne(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
}
