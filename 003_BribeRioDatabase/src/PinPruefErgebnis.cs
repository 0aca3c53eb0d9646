/*
 * Holds the four values a PIN check can return as its outcome.
 */
namespace BribeRio.Database;

/// <summary>Ergebnis einer PIN-Prüfung.</summary>
public enum PinPruefErgebnis
{
    Richtig,
    Falsch,
    KeinePin,
    Gesperrt,
}
