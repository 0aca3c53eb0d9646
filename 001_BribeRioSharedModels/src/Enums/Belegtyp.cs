namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Art der Buchung/des eingehenden Belegs. Wird nach der Analyse neu bestimmt und
/// nach Mensch-Pruefung fest gespeichert.
/// </summary>
public enum Belegtyp
{
    /// <summary>
    /// Numbering starts at 1, so zero marks a document whose type is not yet fixed.
    /// </summary>
    Einnahme = 1,
    Ausgabe = 2,
    Umbuchung = 3,
    Privatentnahme = 4,
    Privateinlage = 5,
    Abschreibung = 6,
    Storno = 7,
    Steuer = 8,
}
