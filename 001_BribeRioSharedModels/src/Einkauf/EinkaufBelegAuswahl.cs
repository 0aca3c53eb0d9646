using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Welche Belege der Ware — und welcher davon die Übersicht ist — geht in die
/// KI-Analyse. Reine Logik, keine I/O: die Regeln sind damit ohne Datenbank
/// prüfbar und gelten im Backend und in Dokpool identisch.
/// </summary>
public static class EinkaufBelegAuswahl
{
  /// <summary>Ohne Übersicht: jeder nicht ausgeschlossene Beleg geht in die Analyse.</summary>
  public static List<string> FuerAnalyse(
    IEnumerable<string> alle, IEnumerable<string> ausgeschlossen)
  {
    // Blank or whitespace-only entries never enter the exclusion set, so an empty exclusion list
    // excludes nothing.
    var raus = Menge(ausgeschlossen);
    return (alle ?? Enumerable.Empty<string>())
      .Where(p => !string.IsNullOrWhiteSpace(p) && !raus.Contains(p))
      .ToList();
  }

  /// <summary>
  /// Mit Übersicht: genau die — wenn sie nicht ausgeschlossen ist. Ist die
  /// Übersicht ausgeschlossen, kommt nichts zurück. Fehlt sie unter den Belegen,
  /// gilt die Auswahl ohne Übersicht.
  /// </summary>
  public static List<string> FuerAnalyse(
    IEnumerable<string> alle, IEnumerable<string> ausgeschlossen, string? uebersicht)
  {
    // Materialized once so the search for the overview and the fallback selection do not enumerate
    // the input twice.
    var kandidaten = (alle ?? Enumerable.Empty<string>()).ToList();
    var ziel = string.IsNullOrWhiteSpace(uebersicht)
      ? null
      : kandidaten.FirstOrDefault(p => Vergleich.Equals(p, uebersicht));

    // An overview that is blank or not among the receipts falls back to every non-excluded receipt
    // rather than returning nothing.
    if (ziel == null)
      return FuerAnalyse(kandidaten, ausgeschlossen);

    // With an overview only that one path is analysed; if it is excluded the result is empty, and
    // the other receipts are not used in its place.
    return Menge(ausgeschlossen).Contains(ziel)
      ? new List<string>()
      : new List<string> { ziel };
  }

  /// <summary>
  /// Alle Belege außer der Übersicht — die Rechnungen, die trotz Übersicht
  /// Beleg bleiben. Reihenfolge bleibt wie übergeben.
  /// </summary>
  public static List<string> Rechnungen(IEnumerable<string> alle, string? uebersicht) =>
    (alle ?? Enumerable.Empty<string>())
      .Where(p => !string.IsNullOrWhiteSpace(p)
                  && (string.IsNullOrWhiteSpace(uebersicht)
                      || !Vergleich.Equals(p, uebersicht)))
      .ToList();

  /// <summary>Steht der Pfad auf der Ausschluss-Liste?</summary>
  public static bool IstAusgeschlossen(string pfad, IEnumerable<string> ausgeschlossen) =>
    !string.IsNullOrWhiteSpace(pfad) && Menge(ausgeschlossen).Contains(pfad);

  /// <summary>
  /// Lässt aus einer Ausschluss-Liste nur stehen, was an der Position noch
  /// existiert — für den Ausschluss-Stempel auf dem Beleg. Reihenfolge bleibt erhalten.
  /// </summary>
  public static List<string> Bereinige(IEnumerable<string> alle, IEnumerable<string> ausgeschlossen)
  {
    // Paths that no longer exist on the position are dropped, and duplicates that differ only in
    // case collapse to the first spelling seen.
    var vorhanden = Menge(alle);
    return (ausgeschlossen ?? Enumerable.Empty<string>())
      .Where(p => !string.IsNullOrWhiteSpace(p) && vorhanden.Contains(p))
      .Distinct(Vergleich)
      .ToList();
  }

  /// <summary>
  /// Der Analysebetrag am Kopf der Bestellung gilt nur, solange kein Beleg von
  /// der KI-Analyse ausgeschlossen ist.
  /// </summary>
  public static bool DarfKopfbetragGelten(int anzahlAusgeschlossen) => anzahlAusgeschlossen <= 0;

  /// <summary>
  /// Null input yields an empty set; blank paths are skipped, and the case-insensitive comparer
  /// makes "A.pdf" and "a.pdf" the same entry.
  /// </summary>
  private static HashSet<string> Menge(IEnumerable<string> pfade)
  {
    return new HashSet<string>(
      (pfade ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)),
      Vergleich);
  }

  // Groß-/Kleinschreibung ist auf dem Share egal.
  private static readonly StringComparer Vergleich = StringComparer.OrdinalIgnoreCase;
}
