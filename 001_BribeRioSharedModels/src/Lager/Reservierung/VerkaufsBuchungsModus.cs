namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Wie die Folge eines Verkaufsdokuments gebucht wird.
/// </summary>
public enum VerkaufsBuchungsModus
{
    /// <summary>Folge neu berechnen und buchen.</summary>
    Buchen,

    /// <summary>
    /// Frühere Buchung der Folge rückgängig machen.
    /// </summary>
    Storno,

    /// <summary>
    /// Frühere Buchung zurücknehmen und Folge endgültig löschen.
    /// </summary>
    Loeschen,
    Teilrueckgabe,
}
