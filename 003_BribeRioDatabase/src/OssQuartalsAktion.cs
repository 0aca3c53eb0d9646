using BribeRio.SharedModels.Tax;

namespace BribeRio.Database;

/// <summary>
/// Ergebnis einer OSS-Aktion. <see cref="Ergebnis"/> ist erfolgreich bei
/// <c>angelegt</c>, <c>aktualisiert</c>, <c>unveraendert</c> und <c>exportiert</c>;
/// ohne Angabe gilt <c>fehler</c>.
/// </summary>
public sealed class OssQuartalsAktion
{
    /// <summary>
    /// The default makes any result built without an Ergebnis count as unsuccessful.
    /// </summary>
    public string Ergebnis { get; init; } = "fehler";

    /// <summary>Der Meldungstext.</summary>
    public string Meldung { get; init; } = string.Empty;

    public string? Warnung { get; init; }

    public OssQuartalsStand? Stand { get; init; }

    /// <summary>Pruefbefunde, vom Speicherlauf mitgegeben.</summary>
    public IReadOnlyList<OssPruefBefund> Befunde { get; init; } = [];

    /// <summary>
    /// Exact, case-sensitive match, so "Angelegt" or any other spelling counts as failure.
    /// </summary>
    public bool Erfolgreich => Ergebnis is "angelegt" or "aktualisiert" or "unveraendert" or "exportiert";

    // --- Der Export ---------------------------------------------------------------------

    public string? Datei { get; init; }

    public string? DateiHash { get; init; }

    public int Datenzeilen { get; init; }

    public string? SchemaVersion { get; init; }

    /// <summary>
    /// Befunde falls back to an empty list, so the property is never null from here.
    /// </summary>
    internal static OssQuartalsAktion Nein(string ergebnis, string meldung, OssQuartalsStand? stand = null, IReadOnlyList<OssPruefBefund>? befunde = null)
        => new() { Ergebnis = ergebnis, Meldung = meldung, Stand = stand, Befunde = befunde ?? [] };
}
