using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Der beleg-geführte Warenausgang: aus den Positionen einer Rechnung und ihrer Rechnungsnummer
/// entsteht ein Buchungsauftrag. Der Auftrag ist rein daten-deterministisch (positionen + rechnung_nr):
/// der Anker ist die Belegnummer; die Referenzen (Abgang, Rückbuchung, Löschung, Rückgabe) werden
/// aus der Rechnungsnummer gebildet.
/// </summary>
public static class VerkaufsLagerbuchung
{
    /// <summary>Die für den Lagerort stabile Belegart.</summary>
    public const string BelegTypRechnung = "Rechnung";

    /// <summary>Referenz der Löschung eines Beleges.</summary>
    public static string LoeschReferenz(int rechnungNr)
        => $"Löschung zu Rechnung {rechnungNr}";

    /// <summary>Referenz der Rückgabe zu einem Beleg.</summary>
    public static string RueckgabeReferenz(int rechnungNr)
        => $"Rückgabe zu Rechnung {rechnungNr}";

    /// <summary>Alle Referenzen einer Folge von Rechnungen: Abgang, Rückbuchung, Löschung, Rückgabe
    /// je gültiger Rechnungsnummer (ohne Duplikate, nur Nummern &gt; 0).</summary>
    public static IReadOnlyList<string> KettenReferenzen(IEnumerable<int> rechnungNrn)
        => (rechnungNrn ?? [])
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

    /// <summary>Lagerpositionen aus einem Verkaufsdokument snapshotten:
    /// physische Artikel (nicht Vaterartikel), Dienstleistungen aus. Die ZEILE ist die SSOT
    /// (QuellPositionId); LagerMenge = die auf LE gerundete Ausgangsmenge (LagerMengenRegel).</summary>
    public static IReadOnlyList<VerkaufsBuchungsZeile> Zeilen(IEnumerable<Produkt> positionen)
        => (positionen ?? [])
            .Where(p => p is not null && p.SelectedAnzahl > 0
                && p.ProduktID.GetValueOrDefault() > 0
                && !p.IstDienstleistung          // Dienstleistungen nie physisch buchen
                && !p.IstVaterArtikel)           // verkauft werden die Kinder, die buchen
            .Select(p => new VerkaufsBuchungsZeile(
                p.ProduktID!.Value,
                LagerMengenRegel.ZuLagerMenge(p.SelectedAnzahl),
                string.IsNullOrWhiteSpace(p.QuellPositionId) ? null : p.QuellPositionId.Trim()))
            .Where(z => z.LagerMenge > 0)  // winziger Rest ergibt 0 LE → keine Buchungszeile
            .ToList();

    /// <summary>Wie <see cref="Zeilen(IEnumerable{Produkt})"/>, aber aus gespeicherten Snapshots
    /// (ohne Produktreferenz).</summary>
    public static IReadOnlyList<VerkaufsBuchungsZeile> Zeilen(IEnumerable<DokumentPositionSnapshot> positionen)
        => (positionen ?? [])
            .Where(p => p is not null && p.Anzahl > 0 && p.ProduktID > 0
                && !string.Equals(p.ArtikelTyp?.Trim(), "Dienstleistung", StringComparison.OrdinalIgnoreCase))
            .Select(p => new VerkaufsBuchungsZeile(
                p.ProduktID,
                LagerMengenRegel.ZuLagerMenge(p.Anzahl),
                string.IsNullOrWhiteSpace(p.QuellPositionId) ? null : p.QuellPositionId.Trim()))
            .Where(z => z.LagerMenge > 0)
            .ToList();

    /// <summary>
    /// Der fertige, loggenswerte Auftrag. Rein daten-deterministisch: der Anker ist die beleg_nummer.
    /// ReferenzenBisher trägt die Referenzen des Abgangs, der Rückbuchung und der Löschung des Belegs.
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
        // References are built from the invoice number, so a number of zero or below would give an
        // anchor no real invoice has. Such a call throws here before any order exists.
        if (rechnungNr <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rechnungNr),
                "Warenausgang: die Rechnung hat keine Nummer.");
        }

        // One invoice number always yields the same references, so repeated calls for the same
        // invoice produce identical orders.
        var abgangRef = StornoLagerRueckbuchung.AbgangsReferenz(rechnungNr);
        var rueckbuchRef = StornoLagerRueckbuchung.RueckbuchungsReferenz(rechnungNr);
        // For invoice 42 this gives "Löschung zu Rechnung 42".
        var loeschRef = LoeschReferenz(rechnungNr);

        // In delete mode the order carries no lines even if some are passed. It uses the deletion
        // reference as its return reference and leaves the return reference out of
        // ReferenzenBisher. Every other mode lists all four references. Null text inputs become
        // empty strings and null lines an empty list. Invariant culture keeps BelegNummer free of
        // locale formatting.
        return new VerkaufsBuchungsAuftrag
        {
            FirmaId = firmaId,
            BelegTyp = BelegTypRechnung,
            BelegNummer = rechnungNr.ToString(CultureInfo.InvariantCulture),
            Modus = modus,
            Referenz = abgangRef,
            // Löschung trägt das Löschen-Kennzeichen, sonst die Rückbuchung.
            RueckgabeReferenz = modus == VerkaufsBuchungsModus.Loeschen ? loeschRef : rueckbuchRef,
            ReferenzenBisher = modus == VerkaufsBuchungsModus.Loeschen
                ? [abgangRef, rueckbuchRef, loeschRef]
                : [abgangRef, rueckbuchRef, loeschRef, RueckgabeReferenz(rechnungNr)],
            DatumUtc = datumUtc,
            VorgangId = vorgangId,
            Ursache = ursache ?? "",
            BenutzerId = benutzerId,
            BenutzerName = benutzerName ?? "",
            // Die Löschen-Buchung braucht keine positionen.
            Zeilen = modus == VerkaufsBuchungsModus.Loeschen
                ? Array.Empty<VerkaufsBuchungsZeile>()
                : (zeilen ?? Array.Empty<VerkaufsBuchungsZeile>())
        };
    }

    /// <summary>Wie oben, mit ERWEITERTER Rückbuchung: die Referenzen tragen zusätzlich ALLE
    /// weiteren Kettennummern.</summary>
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
        // The base order is built first, so a non-positive invoice number throws before the chain
        // numbers are read.
        var auftrag = Baue(firmaId, rechnungNr, modus, zeilen, vorgangId, ursache,
            benutzerId, benutzerName, datumUtc);
        // Drops zero and negative numbers, the invoice's own number and repeats. With invoice 42,
        // the input 0, 7, 7, 42 leaves only 7.
        var kette = (kettenNrn ?? [])
            .Where(n => n > 0 && n != rechnungNr)
            .Distinct()
            .ToList();
        // Without further chain numbers the base order comes back unchanged, including the shorter
        // delete-mode reference list.
        if (kette.Count == 0)
        {
            return auftrag;
        }

        // Only ReferenzenBisher differs from the base order. It holds four references per number,
        // the return reference included in every mode. Chain numbers come first and the invoice
        // last: chain 7 with invoice 42 gives eight entries, those of 7 followed by those of 42.
        return new VerkaufsBuchungsAuftrag
        {
            FirmaId = auftrag.FirmaId,
            BelegTyp = auftrag.BelegTyp,
            BelegNummer = auftrag.BelegNummer,
            Modus = auftrag.Modus,
            Referenz = auftrag.Referenz,
            RueckgabeReferenz = auftrag.RueckgabeReferenz,
            // alle Kettennummern und die neue Nr.: Abgang, Rückbuchung, Löschung und Rückgabe
            ReferenzenBisher = KettenReferenzen(kette.Append(rechnungNr)),
            DatumUtc = auftrag.DatumUtc,
            VorgangId = auftrag.VorgangId,
            Ursache = auftrag.Ursache,
            BenutzerId = auftrag.BenutzerId,
            BenutzerName = auftrag.BenutzerName,
            Zeilen = auftrag.Zeilen
        };
    }
}
