using System.Collections.Generic;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Herkunftsangaben zu einer KI-Antwort: ausgewertete Zeiträume, Hinweise,
/// ob eine Schätzung dabei war (samt Basis), der Datenstand, Filterbeschreibungen
/// und die zugrundeliegenden SQL-Abfragen. Ohne Inhalt entfällt der Abschnitt.
/// </summary>
public sealed class AnalyseKiTransparenz
{
    /// <summary>
    /// The lists have no setters, so the collector fills them in place.
    /// </summary>
    public List<string> Zeitraeume { get; } = new();
    public List<string> Hinweise { get; } = new();
    public bool EnthaeltSchaetzung { get; set; }
    public List<string> SchaetzungsBasis { get; } = new();
    public string? Stand { get; set; }
    public List<string> FilterBeschreibungen { get; } = new();
    public List<string> SqlAbfragen { get; } = new();

    /// <summary>
    /// SchaetzungsBasis is only filled when EnthaeltSchaetzung is set, so it needs no check of its
    /// own here.
    /// </summary>
    public bool HatInhalt =>
        Zeitraeume.Count > 0 || Hinweise.Count > 0 || EnthaeltSchaetzung ||
        Stand != null || FilterBeschreibungen.Count > 0 || SqlAbfragen.Count > 0;
}
