/*
 * Immutable records that form a campaign's inventory tree: a root holds buildings, each building
 * holds shelves, and each shelf holds places that wrap a count session and its location.
 */
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.SharedModels.Lager.Inventur.Baum;

/// <summary>
/// Gebaeude → Regal → Platz-Baum einer Inventur-Kampagne.
/// </summary>
public sealed record InventurBaumPlatz(
    LagerplatzInventur Sitzung,
    int LagerortId,
    string Kurzcode,
    string Anzeigename,
    bool OrtFehlt);

public sealed record InventurBaumRegal(
    InventurRegalSchluessel Schluessel,
    IReadOnlyList<InventurBaumPlatz> Plaetze,
    int Gezaehlt,
    int Gesamt,
    int? Abweichungen)
{
    /// <summary>
    /// Multiplying by 100.0 forces floating-point division, so 3 of 4 gives 75.0 and not 0; a total
    /// of zero or less returns 0.
    /// </summary>
    public double FortschrittProzent => Gesamt <= 0 ? 0 : 100.0 * Gezaehlt / Gesamt;
    /// <summary>
    /// Counts places in this shelf.
    /// </summary>
    public int Sitzungen => Plaetze.Count;
}

public sealed record InventurBaumGebaeude(
    string Gebaeude,
    IReadOnlyList<InventurBaumRegal> Regale,
    int Gezaehlt,
    int Gesamt,
    int? Abweichungen)
{
    /// <summary>
    /// Same rule as the shelf: a total of zero or less returns 0.
    /// </summary>
    public double FortschrittProzent => Gesamt <= 0 ? 0 : 100.0 * Gezaehlt / Gesamt;
}

public sealed record InventurBaum(
    bool MehrereGebaeude,
    IReadOnlyList<InventurBaumGebaeude> Gebaeude,
    int SitzungenGesamt);
