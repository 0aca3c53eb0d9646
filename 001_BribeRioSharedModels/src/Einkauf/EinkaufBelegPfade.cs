using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Mehrere Belege zu einer Position hängen als getrennte Belege am Schritt.
/// Abgelegt werden sie in einer Spalte, getrennt durch ';'.
/// </summary>
public static class EinkaufBelegPfade
{
  public const char Trenner = ';';

  /// <summary>Teilt den abgelegten Pfad auf. Leere Einträge fallen weg.</summary>
  public static IReadOnlyList<string> Teile(string? belegPfad)
  {
    // Entries are trimmed and empty ones removed, so "a.pdf; ;b.pdf;" gives two paths and null
    // gives an empty list.
    return (belegPfad ?? string.Empty)
      .Split(Trenner, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
      .ToList();
  }

  /// <summary>
  /// Hängt weitere Pfade an die vorhandene Liste an, ohne doppelte Einträge.
  /// </summary>
  public static string Vereinige(string? vorhanden, IEnumerable<string> neue)
  {
    // The existing entries keep their order and are not deduplicated here; only new paths are
    // checked against the list.
    var liste = Teile(vorhanden).ToList();

    foreach (var pfad in neue ?? Enumerable.Empty<string>())
    {
      var wert = (pfad ?? string.Empty).Trim();
      // The check is case-insensitive, so a new "A.PDF" is not added when "a.pdf" is already
      // present; blank or null new paths are skipped.
      if (wert.Length > 0 && !liste.Contains(wert, StringComparer.OrdinalIgnoreCase))
        liste.Add(wert);
    }

    // An empty result is the empty string, which Teile reads back as an empty list.
    return string.Join(Trenner, liste);
  }
}
