/*
 * Record shapes for one entry of the change overview. An Aenderung carries the source, time, area,
 * kind and author, the affected record, its changed fields and an optional navigation target.
 * Strings and lists default to empty and the target defaults to AenderungsZiel.Keins, so none of
 * them start out null.
 */
namespace BribeRio.SharedModels.Aenderungen;

/// <summary>Einheitlicher Eintrag der EDV-Änderungsübersicht.</summary>
public sealed record Aenderung
{
    public string Schluessel { get; init; } = "";
    public AenderungsQuelle Quelle { get; init; }
    public DateTime ZeitpunktUtc { get; init; }
    public AenderungsBereich Bereich { get; init; }
    public AenderungsArt Art { get; init; }
    public AenderungsUrheber Urheber { get; init; }
    public Guid? BenutzerId { get; init; }
    public int? MitarbeiterId { get; init; }
    public string Wer { get; init; } = "";
    public string DatensatzArt { get; init; } = "";
    public string DatensatzName { get; init; } = "";
    public string Kontext { get; init; } = "";
    public IReadOnlyList<AenderungsFeld> Felder { get; init; } = [];
    public string Text { get; init; } = "";
    public string Aktion { get; init; } = "";
    public string Herkunft { get; init; } = "";
    /// <summary>
    /// Defaults to the shared Keins instance, so check Vorhanden rather than null before
    /// navigating.
    /// </summary>
    public AenderungsZiel Ziel { get; init; } = AenderungsZiel.Keins;
    public IReadOnlyList<AenderungsQuelle> AuchIn { get; init; } = [];
}

/// <summary>Geändertes Feld; sensible Werte werden nie gespeichert.</summary>
public sealed record AenderungsFeld(string Feld, string Vorher, string Nachher, string? Art = null);

/// <summary>Stabile, datensparsame Navigationsreferenz.</summary>
public sealed record AenderungsZiel(AenderungsZielArt Art, string Id)
{
    public static AenderungsZiel Keins { get; } = new(AenderungsZielArt.Keins, "");
    /// <summary>
    /// True only when a real kind is set and Id has visible characters, so a Keins kind or a blank
    /// Id both mean no target.
    /// </summary>
    public bool Vorhanden => Art != AenderungsZielArt.Keins && !string.IsNullOrWhiteSpace(Id);
}
