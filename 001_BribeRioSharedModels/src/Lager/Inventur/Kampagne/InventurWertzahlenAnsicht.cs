namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
///     Die Wertzahlen einer Inventurkampagne für die Anzeige: für die ganze Kampagne, je Regal und
///     der Wert je Position.
/// </summary>
/// <param name="Verfuegbar">
///     Gibt an, ob die Wertzahlen verfügbar sind.
/// </param>
/// <param name="MigrationFehlt">
///     Gibt an, ob die dafür nötige Datenbankmigration fehlt.
/// </param>
/// <param name="Kampagne">
///     Die Wertzahlen der ganzen Kampagne.
/// </param>
/// <param name="JeRegal">
///     Die Wertzahlen je <see cref="InventurRegalSchluessel" />.
/// </param>
/// <param name="WertJePosition">
///     Der Wert je Position, <c>null</c> bei einer Position ohne Wert.
/// </param>
public sealed record InventurWertzahlenAnsicht(
    bool Verfuegbar,
    bool MigrationFehlt,
    InventurWertzahlen Kampagne,
    IReadOnlyDictionary<InventurRegalSchluessel, InventurWertzahlen> JeRegal,
    IReadOnlyDictionary<int, decimal?> WertJePosition)
{
    /// <summary>
    ///     Die Ansicht, wenn keine Wertzahlen verfügbar sind: leere Summen, keine Regale und keine
    ///     Positionen.
    /// </summary>
    public static readonly InventurWertzahlenAnsicht NichtVerfuegbar =
        new(false, false, InventurWertzahlen.Leer, new Dictionary<InventurRegalSchluessel, InventurWertzahlen>(),
            new Dictionary<int, decimal?>());
}
