using System;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Die Entscheidungen hinter der Erstattungsanzeige einer stornierten Bestellung.
///
/// Reine Logik, keine I/O: die Entscheidung ist hier ohne Datenbank prüfbar und
/// trifft im Backend und in beiden Formularen identisch.
/// </summary>
public static class EinkaufErstattung
{
  /// <summary>
  /// Einzige Wahrheit über "welcher Fall liegt hier vor": nicht storniert ist
  /// gegenstandslos; mit Gutschriftsdatum erhalten oder ohne Erstattung; sonst
  /// offen, wenn bereits bezahlt war.
  /// </summary>
  public static EinkaufErstattungLage Bestimme(
    bool istStorniert, bool istBezahlt,
    DateTime? gutschriftAm, decimal? gutschriftBetrag)
  {
    // A refund is only relevant for cancelled orders, whether or not they were paid.
    if (!istStorniert)
      return EinkaufErstattungLage.Gegenstandslos;
    // A credit date decides the case: a positive amount means refund received, while a missing or
    // zero amount means closed without refund.
    if (gutschriftAm != null)
      return (gutschriftBetrag ?? 0m) > 0m
        ? EinkaufErstattungLage.Erhalten
        : EinkaufErstattungLage.Ohne;
    // Without a credit date a paid order is still waiting for its refund; an unpaid one has
    // nothing to refund.
    return istBezahlt
      ? EinkaufErstattungLage.Offen
      : EinkaufErstattungLage.Gegenstandslos;
  }

  /// <summary>
  /// Die Wahl aus der Auswahltafel in die zwei Spalten des Bestandes.
  /// <c>Erwartet</c> lässt beide Spalten leer.
  /// </summary>
  public static (DateTime? Gutschrift_am, decimal? Gutschrift_betrag) Uebernimm(
    EinkaufErstattungWahl wahl, DateTime heute, decimal betrag)
  {
    // Received stores today's date with a negative amount clamped to 0, which Bestimme then reads
    // as no refund; None stores today with 0; Expected and unknown choices clear both columns.
    return wahl switch
    {
      EinkaufErstattungWahl.Erhalten =>
        (heute.Date, Math.Max(0m, betrag)),
      EinkaufErstattungWahl.Keine =>
        (heute.Date, 0m),
      _ => (null, null),
    };
  }

  /// <summary>
  /// Voreinstellung beim Umschalten auf "storniert": bezahlt erwartet
  /// (<c>project_einkauf_stornierung.md</c>, Entscheidung 6); sonst keine Erstattung.
  /// </summary>
  public static EinkaufErstattungWahl Vorschlag(bool istBezahlt) =>
    istBezahlt ? EinkaufErstattungWahl.Erwartet : EinkaufErstattungWahl.Keine;

  /// <summary>Der Textschlüssel zur Erstattungslage; leer, wenn es nichts anzuzeigen gibt.</summary>
  public static string TextSchluessel(EinkaufErstattungLage lage) => lage switch
  {
    EinkaufErstattungLage.Offen => "Purchasing.Refund.State.Offen",
    EinkaufErstattungLage.Erhalten => "Purchasing.Refund.State.Erhalten",
    EinkaufErstattungLage.Ohne => "Purchasing.Refund.State.Ohne",
    _ => string.Empty,
  };
}
