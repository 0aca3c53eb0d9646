/*
 * Builds the stock-booking plan and booking order for an invoice's goods issue. The Zeilen
 * overloads turn invoice products or document snapshots into booking lines, and the Baue overloads
 * wrap those lines in an order. The Zeilen overloads drop nulls, non-positive quantities or ids,
 * services, and for products also parent articles. They convert quantities via
 * LagerMengenRegel.ZuLagerMenge, drop lines whose converted quantity is not positive, and trim a
 * non-blank source key or turn a blank one into null. Baue adds the invoice's reference strings,
 * and its kettenNrn overload widens the earlier references to other invoice numbers of the same
 * chain. KettenReferenzen yields four references per distinct positive number, in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;


namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Bildung der Verkaufsbuchung des Warenausgangs: Buchplan-Zeilen einer Rechnung und
/// die Ereignis-Referenzen der Buchungskette.
/// </summary>
public static class VerkaufsLagerbuchung
{
    /// <summary>Beleg-Typ der Rechnung.</summary>
    public const string BelegTypRechnung = "Rechnung";

    /// <summary>
    /// Referenz des Lösch-Ereignisses einer Rechnung.
    /// </summary>
    public static string LoeschReferenz(int rechnungNr) => $"Löschung zu Rechnung {rechnungNr}";

    /// <summary>
    /// Referenz des Rückgabe-Ereignisses einer Rechnung.
    /// </summary>
    public static string RueckgabeReferenz(int rechnungNr) => $"Rückgabe zu Rechnung {rechnungNr}";

    /// <summary>
    /// Alle Ereignis-Referenzen der Buchungskette je Rechnungsnummer:
    /// <see cref="StornoLagerRueckbuchung.AbgangsReferenz"/>,
    /// <see cref="StornoLagerRueckbuchung.RueckbuchungsReferenz"/>,
    /// <see cref="LoeschReferenz"/> und <see cref="RueckgabeReferenz"/>.
    /// Nummern ≤ 0 werden übergangen.
    /// </summary>
    public static IReadOnlyList<string> KettenReferenzen(IEnumerable<int> rechnungNrn)
        => (rechnungNrn ?? Enumerable.Empty<int>())
            .Where(n => n > 0)
            .Distinct()
            .SelectMany(n => new[]
            {
                StornoLagerRueckbuchung.AbgangsReferenz(n),
                StornoLagerRueckbuchung.RueckbuchungsReferenz(n),
                LoeschReferenz(n),
                RueckgabeReferenz(n)
            })
            .ToList();

    /// <summary>
    /// Buchplan einer Rechnung je Position; Dienstleistungen und Vaterartikel werden
    /// übersprungen.
    /// </summary>
    public static IReadOnlyList<VerkaufsBuchungsZeile> Zeilen(IEnumerable<Produkt>? positionen)
        => (positionen ?? Enumerable.Empty<Produkt>())
            .Where(p => p is not null && p.SelectedAnzahl > 0
                        && (p.ProduktID ?? 0) > 0 && !p.IstDienstleistung && !p.IstVaterArtikel)
            .Select(p => new VerkaufsBuchungsZeile(
                p.ProduktID!.Value,
                LagerMengenRegel.ZuLagerMenge(p.SelectedAnzahl),
                QuellSchluessel: string.IsNullOrWhiteSpace(p.QuellPositionId) ? null : p.QuellPositionId.Trim()))
            .Where(z => z.LagerMenge > 0)
            .ToList();

    /// <summary>
    /// Buchplan aus Dokument-Positionen; Positionen vom Artikeltyp „Dienstleistung“ werden
    /// übersprungen. Gleicher Zeilen-Typ wie der Rechnungsbuchplan.
    /// </summary>
    public static IReadOnlyList<VerkaufsBuchungsZeile> Zeilen(
        IEnumerable<DokumentPositionSnapshot>? positionen)
        => (positionen ?? Enumerable.Empty<DokumentPositionSnapshot>())
            .Where(p => p is not null && p.Anzahl > 0 && p.ProduktID > 0
                        && !string.Equals(p.ArtikelTyp?.Trim(), "Dienstleistung",
                            StringComparison.OrdinalIgnoreCase))
            .Select(p => new VerkaufsBuchungsZeile(
                p.ProduktID,
                LagerMengenRegel.ZuLagerMenge(p.Anzahl),
                QuellSchluessel: string.IsNullOrWhiteSpace(p.QuellPositionId) ? null : p.QuellPositionId.Trim()))
            .Where(z => z.LagerMenge > 0)
            .ToList();

    /// <summary>
    /// Bildet den Buchungsauftrag einer Rechnung mit ihren Ereignis-Referenzen.
    /// </summary>
    public static VerkaufsBuchungsAuftrag Baue(
        int firmaId,
        int rechnungNr,
        VerkaufsBuchungsModus modus,
        IReadOnlyList<VerkaufsBuchungsZeile> zeilen,
        Guid vorgangId,
        string ursache,
        Guid? benutzerId,
        string benutzerName,
        DateTime datumUtc)
    {
        // Every reference string embeds the invoice number, so a zero or negative number throws
        // ArgumentOutOfRangeException before any order is built.
        if (rechnungNr <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(rechnungNr),
                "Warenausgang: die Rechnung hat keine Nummer.");

        // These three references for this number all go into ReferenzenBisher, while
        // RueckgabeReferenz takes one of the last two depending on the mode.
        var referenz = StornoLagerRueckbuchung.AbgangsReferenz(rechnungNr);
        var rueckgabeReferenz = StornoLagerRueckbuchung.RueckbuchungsReferenz(rechnungNr);
        var loeschReferenz = LoeschReferenz(rechnungNr);

        // In Loeschen mode the lines become an empty array and the reverse reference is the
        // deletion reference. Otherwise the given lines are used, with null turned into an empty
        // array, and the reverse reference is the reversal reference. Null ursache and
        // benutzerName become empty strings. Example: rechnungNr 42 gives BelegNummer "42",
        // formatted with the invariant culture.
        return new VerkaufsBuchungsAuftrag
        {
            FirmaId = firmaId,
            BelegTyp = BelegTypRechnung,
            BelegNummer = rechnungNr.ToString(CultureInfo.InvariantCulture),
            Modus = modus,
            Referenz = referenz,
            RueckgabeReferenz = modus == VerkaufsBuchungsModus.Loeschen ? loeschReferenz : rueckgabeReferenz,
            ReferenzenBisher = new[] { referenz, rueckgabeReferenz, loeschReferenz },
            Zeilen = modus == VerkaufsBuchungsModus.Loeschen
                ? Array.Empty<VerkaufsBuchungsZeile>()
                : zeilen ?? Array.Empty<VerkaufsBuchungsZeile>(),
            DatumUtc = datumUtc,
            VorgangId = vorgangId,
            Ursache = ursache ?? "",
            BenutzerId = benutzerId,
            BenutzerName = benutzerName ?? ""
        };
    }

    /// <summary>
    /// <see cref="Baue"/> mit zusätzlichen Ketten früherer Rechnungsnummern: sind solche
    /// (positiv und von <paramref name="rechnungNr"/> verschieden) angegeben, umfasst
    /// <c>ReferenzenBisher</c> die <see cref="KettenReferenzen"/> aller dieser Nummern und
    /// der aktuellen Rechnung.
    /// </summary>
    public static VerkaufsBuchungsAuftrag Baue(
        int firmaId,
        int rechnungNr,
        VerkaufsBuchungsModus modus,
        IReadOnlyList<VerkaufsBuchungsZeile> zeilen,
        Guid vorgangId,
        string ursache,
        Guid? benutzerId,
        string benutzerName,
        DateTime datumUtc,
        IEnumerable<int> kettenNrn)
    {
        // Builds the base order first, so the number check and the mode rules apply unchanged;
        // only ReferenzenBisher can differ afterwards.
        var auftrag = Baue(firmaId, rechnungNr, modus, zeilen, vorgangId,
            ursache, benutzerId, benutzerName, datumUtc);

        // Keeps positive numbers other than the current invoice, without duplicates. Example:
        // kettenNrn {7, 7, 0, 42} with rechnungNr 42 leaves {7}.
        var kettenNrnListe = (kettenNrn ?? Enumerable.Empty<int>()).Where(n => n > 0 && n != rechnungNr)
            .Distinct().ToList();
        // With no extra numbers, the base order is returned unchanged with its three references.
        if (kettenNrnListe.Count == 0) return auftrag;

        // Copies every field of the base order into a new one and replaces only ReferenzenBisher
        // with KettenReferenzen of the extra numbers followed by the current one. Example: {7}
        // plus 42 gives eight strings, the four of 7 before the four of 42. Unlike the base order,
        // the list then also contains RueckgabeReferenz(42).
        return new VerkaufsBuchungsAuftrag
        {
            FirmaId = auftrag.FirmaId,
            BelegTyp = auftrag.BelegTyp,
            BelegNummer = auftrag.BelegNummer,
            Modus = auftrag.Modus,
            Referenz = auftrag.Referenz,
            RueckgabeReferenz = auftrag.RueckgabeReferenz,
            ReferenzenBisher = KettenReferenzen(kettenNrnListe.Append(rechnungNr)),
            DatumUtc = auftrag.DatumUtc,
            VorgangId = auftrag.VorgangId,
            Ursache = auftrag.Ursache,
            BenutzerId = auftrag.BenutzerId,
            BenutzerName = auftrag.BenutzerName,
            Zeilen = auftrag.Zeilen
        };
    }
}
