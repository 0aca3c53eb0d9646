using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax.Euer.Formular;

/// <summary>
/// Bearbeitbarer Erklärungsstand für 2026: die Anlagen, die Zuordnung der Quellen
/// und die Bestätigungen der Abgleiche.
/// </summary>
public sealed class AveuerArbeitsstand2026
{
    /// <summary>Version des gespeicherten Schemas.</summary>
    public int SchemaVersion {get; set; } = 1;

    /// <summary>Die Anlagen des Erklärungsstands.</summary>
    public List<AveuerAnlage2026> Anlagen { get; set; } = [];

    /// <summary>Ids der Quellen, die durch diesen Stand ersetzt sind.</summary>
    public List<string> ErsetzteQuellIds { get; set; } = [];

    /// <summary>Zuordnung der Quellen zu den Anlagen.</summary>
    public List<AveuerQuellenzuordnung2026> Quellenzuordnungen {get; set; } = [];

    /// <summary>Ob das Quellregister vollständig ist.</summary>
    public bool RegisterVollstaendig { get; set; }

    /// <summary>Ob der Abgleich der Quellen bestätigt ist.</summary>
    public bool QuellenabgleichBestaetigt { get; set; }

    /// <summary>Ob der Abgleich der Entnahmen bestätigt ist.</summary>
    public bool EntnahmenabgleichBestaetigt { get; set; }

    /// <summary>Das Quellregister als JSON.</summary>
    public string RegisterJson { get; set; } = "";

    /// <summary>Prüfsumme des Quellregisters.</summary>
    public string RegisterHash { get; set; } = "";

    /// <summary>Ob das Quellregister gelesen werden konnte.</summary>
    public bool RegisterLesbar { get; set; } = true;
}
