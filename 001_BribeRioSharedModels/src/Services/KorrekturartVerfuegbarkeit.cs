using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager.Belegkette;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Verfügbarkeit einer einzelnen Mengenkorrekturart relativ zur Korrektur-Ausgangslage.
/// Pure Datenstruktur für Dialog und Ziel-Validierung.
/// </summary>
/// <param name="Art">Geprüfte Korrekturart.</param>
/// <param name="IstVerfuegbar">Ziel-Beleg darf korrigiert werden.</param>
/// <param name="Sperrgrund">Warum gesperrt.</param>
/// <param name="BeglichenerBetrag">Beglichener Betrag des Ziel-Belegs.</param>
public sealed record KorrekturartVerfuegbarkeit(
    Korrekturart Art,
    bool IstVerfuegbar,
    KorrekturartSperrgrund Sperrgrund,
    decimal? BeglichenerBetrag)
{
    /// <summary>
    /// This is nullable like BeglichenerBetrag and stays null unless an initializer sets it.
    /// </summary>
    public decimal? KorrigierterBetrag { get; init; }
}
