using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

public sealed record EinkaufMengenZeile(decimal Menge, decimal StueckBrutto, string Bezeichnung);

/// <summary>Eine Position, deren Menge so geändert wird, dass die Summe zum Gesamtbetrag passt.</summary>
/// <param name="Index">Zeile in der übergebenen Liste.</param>
/// <param name="AlteMenge">Die gemeldete Menge.</param>
/// <param name="NeueMenge">Die Menge, die mit dem Gesamtbetrag aufgeht.</param>
/// <param name="Bezeichnung">Bezeichnung der Position.</param>
public sealed record EinkaufMengenKorrektur(int Index, decimal AlteMenge, decimal NeueMenge, string Bezeichnung);

/// <summary>
/// Gleicht die Summe aus Menge mal Stückpreis mit dem Brutto-Gesamtbetrag eines Belegs ab. Passt sie nicht,
/// wird genau eine Zeile gesucht, deren geänderte Menge die Lücke schließt.
/// </summary>
/// <remarks>
/// Passen mehrere Zeilen, gibt es keine Korrektur: kein Fund ist ehrlicher als ein falscher.
/// </remarks>
public static class EinkaufMengenAusGesamtbetrag
{
  public const int HoechstensZusaetzlich = 99;

  public static readonly decimal Toleranz = 0.05m;

  /// <summary>
  /// Der kleinste Stückpreis, aus dem eine Menge abgeleitet wird. Bei kleineren Preisen gingen zu viele
  /// Mengen mit dem Gesamtbetrag auf.
  /// </summary>
  public static readonly decimal MindestStueckpreis = 1.00m;

  /// <summary>Die Toleranz betrifft den Endbetrag, nicht je Zeile: mehr Zeilen runden mehr weg.</summary>
  public static decimal RestToleranz(int zeilen) => 0.01m + 0.005m * System.Math.Max(1, zeilen);

  /// <summary>
  /// Toleranz für Mengen, die nur über markierte Zahlen bestätigt werden: ein Prozent der Lücke,
  /// höchstens 0,50 €, mindestens die <see cref="RestToleranz"/>.
  /// </summary>
  public static decimal KreisZahlToleranz(decimal luecke, int zeilen)
  {
    return System.Math.Max(RestToleranz(zeilen),
      System.Math.Min(0.50m, System.Math.Abs(luecke) * 0.01m));
  }

  public static EinkaufMengenKorrektur? Finde(
    System.Collections.Generic.IReadOnlyList<EinkaufMengenZeile> zeilen, decimal? kopfBrutto)
    => Finde(zeilen, kopfBrutto, null);

  public static EinkaufMengenKorrektur? Finde(
    System.Collections.Generic.IReadOnlyList<EinkaufMengenZeile> zeilen, decimal? kopfBrutto,
    System.Collections.Generic.IReadOnlyCollection<int>? kreisZahlen)
  {
    // A missing, zero or negative header total yields no correction.
    if (zeilen == null || zeilen.Count == 0 || kopfBrutto is null or <= 0m)
    {
      return null;
    }
    // Eine Zeile mit Menge, aber ohne positiven Preis (und keine Nebenkosten): dann taugt die Summe
    // nicht als Grundlage für eine Korrektur.
    if (zeilen.Any(z => z != null && z.Menge > 0m && z.StueckBrutto <= 0m && !IstNebenkosten(z.Bezeichnung)))
    {
      return null;
    }

    var summe = zeilen.Where(z => z != null).Sum(z => Zeile(z.Menge, z.StueckBrutto));
    var luecke = kopfBrutto.Value - summe;
    // A gap of up to 0.05 in either direction counts as matching.
    if (System.Math.Abs(luecke) <= Toleranz)
    {
      return null;
    }

    // First pass: the line check allows RestToleranz, e.g. 0.025 for three lines, and the new
    // total must be within 0.05.
    var (knapp, doppelt) = Suche(zeilen, summe, kopfBrutto.Value, RestToleranz(zeilen.Count), 0.05m, null);
    // Two matches end the search here; the wider second pass runs only when nothing matched.
    if (doppelt || knapp is not null)
    {
      return doppelt ? null : knapp;
    }

    // Zweiter Versuch mit größerer Toleranz, aber nur für Mengen, die als markierte Zahlen vorliegen.
    var spielraum = UnerklaerteKreisZahlen(zeilen, kreisZahlen);
    if (spielraum.Count == 0)
    {
      return null;
    }

    // Example: gap 30.00 over three lines gives max(0.025, min(0.50, 0.30)) = 0.30.
    var reserve = KreisZahlToleranz(luecke, zeilen.Count);
    return Suche(zeilen, summe, kopfBrutto.Value, reserve, reserve, spielraum).Knapp;
  }

  /// <summary>
  /// Die markierten Zahlen ohne die, die schon als ganzzahlige Menge zwischen 2 und
  /// <see cref="HoechstensZusaetzlich"/> in einer Zeile stehen.
  /// </summary>
  private static System.Collections.Generic.List<int> UnerklaerteKreisZahlen(
    System.Collections.Generic.IReadOnlyList<EinkaufMengenZeile> zeilen,
    System.Collections.Generic.IReadOnlyCollection<int>? kreisZahlen)
  {
    // Remove drops one occurrence, so a marked number listed twice stays unexplained unless two
    // lines hold it.
    var übrig = new System.Collections.Generic.List<int>(kreisZahlen ?? System.Array.Empty<int>());

    foreach (var zeile in zeilen)
    {
      if (zeile is null || zeile.Menge != System.Math.Truncate(zeile.Menge))
      {
        continue;
      }

      if (zeile.Menge >= 2 && zeile.Menge <= HoechstensZusaetzlich)
      {
        übrig.Remove((int)zeile.Menge);
      }
    }

    return übrig;
  }

  /// <summary>
  /// Genau eine Menge, je Menge höchstens ein Stückpreis. Passen zwei Zeilen, heißt das
  /// „nicht erkennbar“, nicht „zuerst gefunden“.
  /// </summary>
  private static (EinkaufMengenKorrektur? Knapp, bool Doppelt) Suche(
    System.Collections.Generic.IReadOnlyList<EinkaufMengenZeile> zeilen,
    decimal summe, decimal kopfBrutto, decimal rest, decimal toleranz,
    System.Collections.Generic.IReadOnlyCollection<int>? nurMengen)
  {
    var luecke = kopfBrutto - summe;
    var positiv = luecke > 0m; // fehlende Menge: groesser wird sie
    var betrag = System.Math.Abs(luecke);
    EinkaufMengenKorrektur? treffer = null;

    for (var i = 0; i < zeilen.Count; i++)
    {
      var zeile = zeilen[i];
      // Only whole quantities, prices of at least MindestStueckpreis, and lines that are not
      // surcharges are candidates.
      if (zeile == null || zeile.Menge <= 0m || zeile.Menge != System.Math.Truncate(zeile.Menge)
          || zeile.StueckBrutto < MindestStueckpreis || IstNebenkosten(zeile.Bezeichnung))
      {
        continue;
      }

      // Kleiner wird erst, was mindestens zwei Stück sind.
      if (!positiv && zeile.Menge <= 1m)
      {
        continue;
      }

      // Gap divided by unit price, rounded to whole pieces. Example: gap 7.50 at 2.50 gives 3, so
      // 4 becomes 7.
      var stueck = System.Math.Round(betrag / zeile.StueckBrutto, 0, System.MidpointRounding.AwayFromZero);
      // Removing pieces leaves at least one; adding is capped at 99.
      var hoechstens = positiv ? HoechstensZusaetzlich : zeile.Menge - 1m;
      if (stueck < 1m || stueck > hoechstens || System.Math.Abs(betrag - stueck * zeile.StueckBrutto) > rest)
      {
        continue;
      }

      var ziel = positiv ? zeile.Menge + stueck : zeile.Menge - stueck;
      // Mit markierten Zahlen zählt nur eine neue Menge, die darunter ist.
      if (nurMengen != null && !nurMengen.Contains((int)ziel))
      {
        continue;
      }

      // Die neue Summe muss, gerundet wie der Bon, auf den Kopfbetrag aufgehen.
      if (System.Math.Abs(summe - Zeile(zeile.Menge, zeile.StueckBrutto) + Zeile(ziel, zeile.StueckBrutto) - kopfBrutto)
          > toleranz)
      {
        continue;
      }

      // Ein zweiter Treffer ist keine Antwort; der Benutzer gibt die Menge dann von Hand ein.
      if (treffer != null)
      {
        // The first match is discarded, not returned.
        return (null, true);
      }
      treffer = new EinkaufMengenKorrektur(i, zeile.Menge, ziel, zeile.Bezeichnung ?? "");
    }

    return (treffer, false);
  }

  private static decimal Zeile(decimal menge, decimal stueckBrutto)
  {
    // Brutto, gerundet wie der Bon es tut.
    return System.Math.Round(menge * stueckBrutto, 2, System.MidpointRounding.AwayFromZero);
  }

  /// <summary>
  /// Versand, Rabatt, Pfand und ähnliche Nebenkosten ändern keine Menge.
  /// </summary>
  private static bool IstNebenkosten(string? bezeichnung)
  {
    var text = (bezeichnung ?? "").ToLowerInvariant();
    // Substring match: "versandkosten" counts as well; the words are lowercase to match the
    // lowered text.
    return Nebenkosten.Any(wort => text.Contains(wort, System.StringComparison.Ordinal));
  }

  private static readonly string[] Nebenkosten =
  {
    "versand", "porto", "fracht", "lieferung", "rabatt", "gutschein", "coupon", "pfand",
    "gebühr", "gebuehr", "shipping", "discount"
  };
}
