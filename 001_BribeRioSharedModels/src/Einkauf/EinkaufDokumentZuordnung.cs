using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>Mindestausprägung von <c>einkauf_dokument</c> für den Abgleich.</summary>
public sealed class BackfillDokument
{
  public int Id { get; init; }
  public int FirmaId { get; init; }
  public int Nr { get; init; }
  public int? EinkaufBestellungId { get; init; }
}

/// <summary>Mindestausprägung von <c>einkauf_bestellung</c> für den Abgleich.</summary>
public sealed class BackfillBestellung
{
  public int Id { get; init; }
  public int FirmaId { get; init; }
  public string BestellNr { get; init; } = "";
  public string Notiz { get; init; } = "";
}

/// <summary>Ein gefundener Zusammenhang: welche Bestellung zu welchem Beleg gehört.</summary>
public sealed class BackfillTreffer
{
  public int DokumentId { get; init; }
  public int BestellungId { get; init; }

  /// <summary>1 = Herkunftsvermerk in der Notiz, 2 = Belegnummer gleich Bestell-Nr.</summary>
  public int Stufe { get; init; }
}

/// <summary>Ein Dokument, für das sich nichts Eindeutiges findet — bleibt verwaist.</summary>
public sealed class BackfillOffen
{
  public int DokumentId { get; init; }
  public string Grund { get; init; } = "";
}

/// <summary>
/// Treffer and Offen are filled by Ermittle; BereitsVerknuepft counts documents that already had an
/// order and were skipped.
/// </summary>
public sealed class BackfillErgebnis
{
  public List<BackfillTreffer> Treffer { get; } = new();
  public List<BackfillOffen> Offen { get; } = new();
  public int BereitsVerknuepft { get; set; }
}

/// <summary>
/// Ordnet noch nicht verknüpfte Einkaufsdokumente ihrer Bestellung zu — jede
/// Bestellung höchstens einem Dokument. Reine Logik, keine I/O — im Backend und im
/// Vitest-Gegenstück identisch.
/// </summary>
public static class EinkaufDokumentZuordnung
{
  /// <summary>
  /// Der Herkunftsvermerk, den die Einkaufsnotiz vor der Nr. des
  /// Bestellung-Dokuments trägt.
  /// </summary>
  public const string NotizMarker = "Aus Bestellung-Dokument Nr. ";

  /// <summary>
  /// Die Nr. des vermerkten Bestellung-Dokuments aus der Einkaufsnotiz, sonst null.
  /// </summary>
  public static int? DokumentNrAusNotiz(string? notiz)
  {
    if (string.IsNullOrWhiteSpace(notiz))
      return null;

    // The marker is matched case-insensitively, only its first occurrence counts, and digits must
    // follow it directly with no space.
    var pos = notiz.IndexOf(NotizMarker, StringComparison.OrdinalIgnoreCase);
    if (pos < 0)
      return null;

    var anfang = pos + NotizMarker.Length;
    var ende = anfang;
    while (ende < notiz.Length && char.IsDigit(notiz[ende]))
      ende++;

    // No digits, or a run too long for int, gives null rather than an exception.
    return ende == anfang
      ? null
      : int.TryParse(notiz[anfang..ende], NumberStyles.None, CultureInfo.InvariantCulture, out var nr)
        ? nr
        : null;
  }

  /// <summary>Stufenweise, in der Reihenfolge der Aufstellung — oberste Stufe gewinnt.</summary>
  public static BackfillErgebnis Ermittle(
    IEnumerable<BackfillDokument> dokumente,
    IEnumerable<BackfillBestellung> bestellungen)
  {
    var ergebnis = new BackfillErgebnis();
    // Null inputs and null elements are ignored.
    var docs = (dokumente ?? Enumerable.Empty<BackfillDokument>()).Where(d => d != null).ToList();
    var bestellds = (bestellungen ?? Enumerable.Empty<BackfillBestellung>()).Where(b => b != null).ToList();

    // Schon verknüpfte Bestellungen nehmen nichts mehr.
    var vergeben = new HashSet<int>(
      docs.Where(d => d.EinkaufBestellungId.HasValue).Select(d => d.EinkaufBestellungId!.Value));

    foreach (var doc in docs)
    {
      if (doc.EinkaufBestellungId.HasValue)
      {
        ergebnis.BereitsVerknuepft++;
        continue;
      }

      // Candidates must belong to the same company and must not have been taken, whether earlier
      // in this run or by a link already stored.
      var frei = bestellds.Where(b => b.FirmaId == doc.FirmaId && !vergeben.Contains(b.Id)).ToList();

      // 1) Stufe 1: der Herkunftsvermerk in der Notiz.
      var liste = frei.Where(b => DokumentNrAusNotiz(b.Notiz) == doc.Nr).ToList();

      // An order is assigned only on a unique match; assigning it removes it from the candidates
      // for later documents, so the order of the documents decides who wins.
      if (liste.Count == 1)
      {
        ergebnis.Treffer.Add(new BackfillTreffer { DokumentId = doc.Id, BestellungId = liste[0].Id, Stufe = 1 });
        vergeben.Add(liste[0].Id);
        continue;
      }

      // Several orders noting the same document make it ambiguous, and level 2 is deliberately not
      // tried.
      if (liste.Count > 1)
      {
        ergebnis.Offen.Add(new BackfillOffen
        {
          DokumentId = doc.Id,
          Grund = $"{liste.Count} Bestellungen tragen den Herkunftsvermerk " +
                  $"auf Dokument-Nr. {doc.Nr}"
        });
        continue;
      }

      // 2) Stufe 2: die Belegnummer gleich der Bestell-Nr.
      var docNr = doc.Nr.ToString(CultureInfo.InvariantCulture);
      // Order numbers are compared trimmed and case-insensitively against the invariant decimal
      // form of the document number.
      var mitNummer = frei
        .Where(b => string.Equals((b.BestellNr ?? "").Trim(), docNr, StringComparison.OrdinalIgnoreCase))
        .ToList();

      if (mitNummer.Count == 1)
      {
        ergebnis.Treffer.Add(new BackfillTreffer { DokumentId = doc.Id, BestellungId = mitNummer[0].Id, Stufe = 2 });
        vergeben.Add(mitNummer[0].Id);
        continue;
      }

      // Kein eindeutiger Treffer → der Beleg bleibt offen.
      ergebnis.Offen.Add(new BackfillOffen
      {
        DokumentId = doc.Id,
        Grund = mitNummer.Count == 0
          ? "keine passende Bestellung gefunden (Waise)"
          : $"{mitNummer.Count} Bestellungen tragen die Nummer {docNr}"
      });
    }

    return ergebnis;
  }
}
