namespace BribeRio.SharedModels;

/// <summary>
/// Kacheln + Umsatz — liegen in der <c>kunden</c>-Zeile, ändern sich aber mit fast jeder
/// Beleg-Buchung, sind damit Volltext-Suche und Stammdaten-Dialog-Refresh nicht zuzumuten.
/// </summary>
public sealed class KundeGeschaeftszahlen
{
    /// <summary>
    /// All amounts and counts are nullable, so consumers must tell a missing value apart from zero.
    /// </summary>
    public decimal? Offen { get; init; }
    public decimal? Ueberfaellig { get; init; }
    public decimal? Umsatz12Monate { get; init; }
    public DateTime? LetzterBeleg { get; init; }
    public string? LetzterBelegTyp { get; init; }
    public int? TageSeitLetztemBeleg { get; init; }
    public bool IstRuhend { get; init; }
    public bool IstVerloren { get; init; }

    /// <summary>
    /// Lifted comparison: a null Offen gives false, so a missing figure reads as nothing open. Zero
    /// and negative amounts also give false. HatUeberfaelliges below follows the same rule.
    /// </summary>
    public bool HatOffenes => Offen > 0;
    public bool HatUeberfaelliges => Ueberfaellig > 0;

    public decimal? UmsatzBruttoGesamt { get; init; }
    /// <summary>Umsatz-Delta zum Vorjahr in Prozent — null wenn Vorjahr 0 (keine Marketing-Lüge).</summary>
    public decimal? UmsatzDeltaVorjahr { get; init; }
    public decimal? DurchschnittRechnungswert { get; init; }

    public int? AnzahlRechnungen { get; init; }
    public int? AnzahlAngebote { get; init; }
    public int? AnzahlAuftraege { get; init; }
    public int? AnzahlLieferscheine { get; init; }
    public int? AnzahlGutschriften { get; init; }
    public DateTime? LetzteRechnung { get; init; }
    public int? TageSeitLetzterRechnung { get; init; }
    /// <summary>aktiv / ruhend / wachstum / verloren / interessent / neu.</summary>
    public string? Aktivitaetsstatus { get; init; }
}
