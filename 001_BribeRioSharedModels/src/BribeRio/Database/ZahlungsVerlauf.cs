/*
 * Holds one firm's documents, payments and links, and derives payment totals for a document from
 * them. Dokument(id) looks the document up, gathers its payments, writes paid and correction
 * totals onto the shared instance and returns it. Mahngebuehr scans reminder documents for the
 * highest fee on an invoice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels;

namespace BribeRio.Database;

public sealed record ZahlungsMutation(ZahlungsAenderung Art, ZahlungseingangModel Zahlung);

public sealed class DokumentZahlungsStand
{
    public int FirmaId { get; init; }
    public string Version { get; init; } = string.Empty;
    public IReadOnlyList<Dokument> Dokumente { get; init; } = Array.Empty<Dokument>();
    public IReadOnlyList<ZahlungseingangModel> Zahlungen { get; init; } = Array.Empty<ZahlungseingangModel>();
    public IReadOnlyList<DokumentLink> Links { get; init; } = Array.Empty<DokumentLink>();
    public IReadOnlyCollection<int> AusgangsDokumentIds { get; init; } = Array.Empty<int>();

    public Dokument Dokument(int id)
    {
        // SingleOrDefault also throws if two documents share the ID.
        var dokument = Dokumente.SingleOrDefault(d => d.ID == id) ??
            throw new InvalidOperationException("Der Beleg wurde gelöscht oder gehört nicht zur Firma.");

        // A payment counts if it names the document directly or, when BelegId is positive, matches
        // it by EingangbuchId.
        var zahlungen = Zahlungen.Where(z => z.DokumentId == id ||
            (dokument.BelegId > 0 && z.EingangbuchId == dokument.BelegId));

        dokument.GesamtBezahltBetrag = zahlungen.Where(z => !IstRechnungskorrektur(z)).Sum(z => z.Betrag);
        // Corrections are negated, so correction payments summing to -20 give 20; both totals
        // change the stored instance.
        dokument.GesamtKorrekturBetrag = -zahlungen.Where(IstRechnungskorrektur).Sum(z => z.Betrag);
        return dokument;
    }

    /// <summary>
    /// Ignores cancelled reminders and yields 0 when none point at the invoice.
    /// </summary>
    public decimal Mahngebuehr(int id) => Dokumente.Where(d => !d.Storniert && d.MahnungSnapshot?.RechnungId == id)
        .Select(d => d.MahnungSnapshot?.Mahngebuehr ?? 0m).DefaultIfEmpty(0m).Max();

    /// <summary>
    /// Case-insensitive match on the payment type decides the split above.
    /// </summary>
    internal static bool IstRechnungskorrektur(ZahlungseingangModel z) =>
        string.Equals(z.Zahlungsart, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase);
}
