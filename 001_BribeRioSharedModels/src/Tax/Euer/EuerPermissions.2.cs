using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Die vom EÜR-Modul eingeführten Berechtigungsnamen.
/// </summary>
public static class EuerPermissions
{
    /// <summary>Der Modulname — der Schlüsselnamensraum.</summary>
    public const string Modul = "Euer";

    /// <summary>Das Festschreiben schreibt unveränderliche Feststellungen.</summary>
    public const string Festschreiben = "Euer.Festschreiben";

    /// <summary>
    /// Alle vom Modul eingeführten Namen.
    /// </summary>
    public static IReadOnlyList<string> Alle { get; } = new[] { Festschreiben };
}
