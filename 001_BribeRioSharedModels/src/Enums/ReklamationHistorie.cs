namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Typ des geänderten Objekts im Reklamations-Sonderbereich (ReklCH).
/// </summary>
public enum ReklamationHistorieObjektTyp
{
    /// <summary>
    /// Steps of 10 leave room for further object types between the existing ones.
    /// </summary>
    Kopf = 0,
    Position = 10,
    Kontakt = 20
}

/// <summary>
/// Fachliches Ereignis-Tag der Reklamations-Historie.
/// </summary>
public enum ReklamationHistorieEreignis
{
    /// <summary>
    /// Angelegt is 0, so an entry whose event was never set reads as creation; the steps of 10
    /// leave room for new events.
    /// </summary>
    Angelegt = 0,
    NummerVergeben = 10,
    Statuswechsel = 20,
    EntscheidungGesetzt = 30,
    PositionGeaendert = 40,
    MengeGeaendert = 50,
    DokumentVerknuepft = 60,
    /// <summary>
    /// Wiedereroeffnet sits below Abgeschlossen, so a higher number does not mean a later step.
    /// </summary>
    Wiedereroeffnet = 70,
    Abgeschlossen = 80,
    Storniert = 90,
    PositionEingang = 100
}
