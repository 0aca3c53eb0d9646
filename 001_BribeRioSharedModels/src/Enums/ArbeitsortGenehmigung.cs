using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Genehmigungsstatus eines abweichenden Arbeitsorts. Zweiter Zustandskreis
/// neben <see cref="AnwesenheitStatus"/>, nur anhängen (nie umsortieren/entfernen).
/// </summary>
public enum ArbeitsortGenehmigung
{
    /// <summary>
    /// Zero is the state of a request that nobody has decided on yet.
    /// </summary>
    [Description("Offen")]       Offen = 0,
    [Description("Genehmigt")]   Genehmigt = 1,
    [Description("Abgelehnt")]   Abgelehnt = 2,
}
