using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>Ein Treffer bei der Eindeutigkeitsprüfung — eine ältere Bestellung mit demselben Schlüssel.</summary>
public sealed class EinkaufDuplikatTreffer
{
  public int BestellungId { get; init; }
  public string BestellNr { get; init; } = "";
  public string LieferantName { get; init; } = "";
  public DateTime? Bestelldatum { get; init; }

  /// <summary>Welches Sachmerkmal den Treffer erzeugt hat.</summary>
  public EinkaufDuplikatFeld Feld { get; init; }
}

/// <summary>
/// Eindeutigkeit über Sendungsnummer, Lieferanten-Bestellnummer und Rechnungsnummer.
///
/// Ein Sachmerkmal ist von sich aus eindeutig: eine Sendung trägt genau eine
/// Sendungsnummer. Tragen zwei Bestellungen sie, ist die zweite vermutlich doppelt
/// erfasst. Stornierte Bestellungen zählen nicht.
///
/// Reine Logik, keine I/O — vollständig per Vitest/xUnit prüfbar.
/// </summary>
public static class EinkaufDuplikatPruefung
{
  /// <summary>
  /// Prüft gegen eine Bestellungsmenge — lokal (<c>DomainStore.Bestellungen</c>)
  /// oder, bei Onlinebetrieb, aus einer Datenbankabfrage. Joins liegen beim Aufrufer,
  /// der bereits an den Bestand gebundene Lookups besitzt.
  /// </summary>
  public static IReadOnlyList<EinkaufDuplikatTreffer> Finde(
    string? sendungsnummer,
    string? lieferantBestellNr,
    string? rechnungsNr,
    IEnumerable<EinkaufBestellung> bestand,
    int eigeneBestellungId = 0)
  {
    // Every matching field of every candidate adds its own hit, so one order can appear up to
    // three times, once per field.
    var treffer = new List<EinkaufDuplikatTreffer>();
    if (bestand == null)
      return treffer;

    var sendung = Normalisiere(sendungsnummer);
    var bestellnr = Normalisiere(lieferantBestellNr);
    var rechnung = Normalisiere(rechnungsNr);

    // With all three keys blank there is nothing unique to compare, so no hits come back.
    if (sendung.Length == 0 && bestellnr.Length == 0 && rechnung.Length == 0)
      return treffer;

    foreach (var kandidat in bestand)
    {
      if (kandidat == null)
        continue;
      // The default 0 excludes nothing when a new order is created; when editing, passing the
      // order's own id stops it from matching itself.
      if (kandidat.Id == eigeneBestellungId)
        continue; // Nur beim Anlegen 0 — bei Änderungen wäre sie eine eigene Übereinstimmung
      if (kandidat.StatusEnum == EinkaufBestellStatus.Storniert)
        continue; // Eine stornierte Bestellung kommt nicht zurück — ihre Nummer ist frei

      if (PasstZusammen(sendung, kandidat.Sendungsnummer))
        treffer.Add(Baue(kandidat, EinkaufDuplikatFeld.Sendungsnummer));
      if (PasstZusammen(bestellnr, kandidat.LieferantBestellNr))
        treffer.Add(Baue(kandidat, EinkaufDuplikatFeld.LieferantBestellNr));
      if (PasstZusammen(rechnung, kandidat.RechnungsNr))
        treffer.Add(Baue(kandidat, EinkaufDuplikatFeld.RechnungsNr));
    }

    return treffer;
  }

  /// <summary>
  /// Nur die Treffer eines Sachmerkmals.
  /// </summary>
  public static IReadOnlyList<EinkaufDuplikatTreffer> NurFeld(
    IEnumerable<EinkaufDuplikatTreffer>? treffer, EinkaufDuplikatFeld feld)
    => treffer?.Where(t => t != null && t.Feld == feld).ToList()
       ?? new List<EinkaufDuplikatTreffer>();

  private static EinkaufDuplikatTreffer Baue(EinkaufBestellung kandidat, EinkaufDuplikatFeld feld)
  {
    return new EinkaufDuplikatTreffer
    {
      BestellungId = kandidat.Id,
      BestellNr = kandidat.BestellNr ?? "",
      LieferantName = kandidat.LieferantName ?? "",
      Bestelldatum = kandidat.Bestelldatum,
      Feld = feld,
    };
  }

  private static bool PasstZusammen(string gesucht, string? vorhanden)
  {
    if (gesucht.Length == 0)
      return false;
    var kandidat = Normalisiere(vorhanden);
    // A blank stored value never matches, so two orders with an empty invoice number are not
    // duplicates.
    return kandidat.Length > 0
           && string.Equals(gesucht, kandidat, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Trimming only; inner spaces and punctuation are compared exactly, so "AB 12" and "AB12"
  /// differ.
  /// </summary>
  private static string Normalisiere(string? wert) => wert?.Trim() ?? "";
}
