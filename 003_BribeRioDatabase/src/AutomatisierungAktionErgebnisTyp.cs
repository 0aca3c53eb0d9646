/*
 * The results of an automation action: success, or nothing to do because the work was already
 * done.
 */
namespace BribeRio.Database;

/// <summary>Ergebnis einer Automatisierungsaktion.</summary>
public enum AutomatisierungAktionErgebnisTyp
{
    Erfolg,
    BereitsErledigt,
}
