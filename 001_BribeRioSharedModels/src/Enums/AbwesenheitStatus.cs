using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Status einer Abwesenheit. Eigener Zustandskreis neben
/// <see cref="AnwesenheitStatus"/> (Anwesenheit) und <see cref="ArbeitsortGenehmigung"/>
/// (Arbeitsort). Jede Abwesenheit ist bis zur Entscheidung "Offen". Nur anhängen.
/// </summary>
public enum AbwesenheitStatus
{
    /// <summary>
    /// Every absence starts at zero, Offen, until someone decides on it.
    /// </summary>
    [Description("Offen")]       Offen = 0,
    [Description("Genehmigt")]   Genehmigt = 1,
    [Description("Abgelehnt")]   Abgelehnt = 2,
    /// <summary>Fachliches Löschen — die Zeile bleibt stehen.</summary>
    [Description("Storniert")]   Storniert = 3,
}
