using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Entscheidet, ob eine Einkaufsposition eine Rückerstattung ist.
/// </summary>
public static partial class EinkaufPositionArt
{
  /// <summary>Begriffe, an denen eine Rückerstattung in der Bezeichnung erkannt wird.</summary>
  private static readonly string[] ErstattungBegriffe =
  {
    "rückerstattung", "rueckerstattung", "erstattung", "gutschrift", "preisnachlass", "preisminderung"
  };

  /// <summary>
  /// "rabatt" and "discount" also mark surcharges in EinkaufMengenAusGesamtbetrag, so those lines
  /// never get a quantity correction.
  /// </summary>
  private static readonly string[] ErstattungWoerter = { "rabatt", "nachlass", "refund", "discount" };

  /// <summary>Ein negativer Betrag ist immer eine Rückerstattung; sonst entscheidet die Bezeichnung.</summary>
  public static bool IstRueckerstattung(string? bezeichnung, decimal betrag)
    => betrag < 0m || IstRueckerstattung(bezeichnung);

  /// <summary>Die Bezeichnung nennt einen Erstattungsbegriff oder, als eigenes Wort, ein Erstattungswort.</summary>
  public static bool IstRueckerstattung(string? bezeichnung)
  {
    if (string.IsNullOrWhiteSpace(bezeichnung)) return false;
    var text = bezeichnung.ToLowerInvariant();
    return ErstattungBegriffe.Any(b => text.Contains(b)) || ZerlegeInWoerter(text).Any(w => ErstattungWoerter.Contains(w));
  }

  /// <summary>
  /// A null separator splits on whitespace, then on punctuation: "Rabatt-Code (10%)" gives
  /// "Rabatt", "Code", "10%".
  /// </summary>
  private static IEnumerable<string> ZerlegeInWoerter(string text)
    => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
           .SelectMany(wort => wort.Split(new[] { '-', '/', ',', '.', '(', ')', ':' }, StringSplitOptions.RemoveEmptyEntries));
}
