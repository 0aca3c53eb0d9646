using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.HrAuswertung;

// ---------------------------------------------------------------------------
// Antwortmodelle für Mitarbeiterauswertung (Modul 12) – reines Lesemodell
// ---------------------------------------------------------------------------

/// <summary>
/// Sammelantwort der Mitarbeiterauswertung.
/// Alle KPI-Werte eines Mitarbeiters für einen Monat/Jahr.
/// </summary>
public class MitarbeiterAuswertungResult
{
    public int MitarbeiterId { get; set; }
    public string MitarbeiterName { get; set; } = "";
    public string Personalnummer { get; set; } = "";
    public string Position { get; set; } = "";
    public string Abteilung { get; set; } = "";
    public int Jahr { get; set; }
    public int? Monat { get; set; }

    /// <summary>Personalkosten gesamt.</summary>
    public decimal PersonalkostenGesamt { get; set; }
    /// <summary>Bruttogehalt.</summary>
    public decimal Bruttogehalt { get; set; }
    /// <summary>Arbeitgeber-Sozialabgaben.</summary>
    public decimal ArbeitgeberAnteile { get; set; }
    /// <summary>Boni.</summary>
    public decimal Boni { get; set; }
    /// <summary>Sonderzahlungen.</summary>
    public decimal Sonderzahlungen { get; set; }
    /// <summary>Sachkosten gesamt.</summary>
    public decimal SachkostenGesamt { get; set; }
    /// <summary>Aufschlüsselung Sachkosten nach Kategorie.</summary>
    public Dictionary<string, decimal> SachkostenNachKategorie { get; set; } = new();

    /// <summary>
    /// Computed on each read and never stored; SachkostenQuote and TrendProzent below depend on it.
    /// E.g. 3,500 Personalkosten + 500 Sachkosten = 4,000, a Sachkosten share of 12.5 %, and 4,400
    /// against a previous month of 4,000 gives a trend of 10.0.
    /// </summary>
    public decimal GesamtKosten => PersonalkostenGesamt + SachkostenGesamt;

    /// <summary>Soll-Arbeitszeit in Minuten.</summary>
    public double SollMinuten { get; set; }
    /// <summary>Ist-Arbeitszeit in Minuten.</summary>
    public double IstMinuten { get; set; }
    /// <summary>Anwesenheitsquote 0–100 %.</summary>
    public double AnwesenheitsQuote => SollMinuten > 0 ? Math.Round(IstMinuten / SollMinuten * 100, 1) : 0;
    /// <summary>Überstunden in Minuten.</summary>
    public double UeberstundenMinuten { get; set; }
    public int Krankheitstage { get; set; }
    public int UrlaubGenommen { get; set; }

    /// <summary>Durchschnittliche Kosten pro Arbeitstag.</summary>
    public decimal KostenProArbeitstag { get; set; }
    /// <summary>Durchschnittliche Kosten pro Sollstunde.</summary>
    public decimal KostenProStunde { get; set; }

    /// <summary>Anteil der Sachkosten an den Gesamtkosten in %.</summary>
    public double SachkostenQuote => GesamtKosten > 0 ? (double)Math.Round(SachkostenGesamt / GesamtKosten * 100, 1) : 0;

    /// <summary>
    /// Nullable, so a missing score is a valid state here, as in MitarbeiterRanglisteItem.
    /// </summary>
    public double? Score { get; set; }
    /// <summary>Begründung der Score-Berechnung.</summary>
    public string ScoreBegruendung { get; set; } = "";

    /// <summary>Gesamtkosten des Vormonats (für Trendberechnung).</summary>
    public decimal? VormonatGesamtKosten { get; set; }
    /// <summary>Trend in % gegenüber dem Vormonat (positiv = höhere Kosten).</summary>
    public double? TrendProzent => VormonatGesamtKosten.HasValue && VormonatGesamtKosten.Value > 0
        ? Math.Round((double)((GesamtKosten - VormonatGesamtKosten.Value) / VormonatGesamtKosten.Value * 100), 1)
        : null;
}

/// <summary>Kostenzeile für den Kostenverlauf (ein Monat).</summary>
public class MonatsKostenZeile
{
    public int Jahr { get; set; }
    public int Monat { get; set; }
    public decimal Personalkosten { get; set; }
    public decimal Sachkosten { get; set; }
    public decimal GesamtKosten => Personalkosten + Sachkosten;
    public double AnwesenheitsQuote { get; set; }
    public double UeberstundenMinuten { get; set; }
    public int Krankheitstage { get; set; }

    /// <summary>
    /// Falls back to 2024 and January when Jahr or Monat are out of range, as on a fresh instance
    /// with 0/0, so the DateTime constructor does not throw. The month name follows the current
    /// culture, not de-DE.
    /// </summary>
    public string MonatName => new DateTime(Jahr > 0 ? Jahr : 2024,
                                              Monat > 0 && Monat <= 12 ? Monat : 1, 1)
                                   .ToString("MMMM yyyy");
}

/// <summary>Zeile in der Mitarbeiterrangliste.</summary>
public class MitarbeiterRanglisteItem
{
    public int Rang { get; set; }
    public int MitarbeiterId { get; set; }
    public string MitarbeiterName { get; set; } = "";
    public string Abteilung { get; set; } = "";
    public decimal GesamtKosten { get; set; }
    public decimal Personalkosten { get; set; }
    public decimal Sachkosten { get; set; }
    public double AnwesenheitsQuote { get; set; }
    /// <summary>Score für Ranking-Sortierung (optional, kann null sein).</summary>
    public double? Score { get; set; }
}
