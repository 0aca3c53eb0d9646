namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
///     Die Zuständigkeit einer Person für Regale einer Inventurkampagne samt dem Fortschritt der
///     Zählung in diesem Bereich.
/// </summary>
/// <param name="PersonId">
///     Die zuständige Person; kann fehlen.
/// </param>
/// <param name="Name">
///     Der anzuzeigende Name der Person.
/// </param>
/// <param name="HatKonto">
///     Gibt an, ob zu der Person ein Benutzerkonto gehört.
/// </param>
public sealed record InventurZustaendigkeit(
    int? PersonId,
    string Name,
    bool HatKonto,
    IReadOnlyList<InventurRegalSchluessel> Regale,
    int Plaetze,
    int PositionenGesamt,
    int PositionenGezaehlt,
    int PositionenGeprueft,
    DateTime? LetzteZaehlungImBereich);
