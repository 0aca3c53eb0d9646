using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Bewertung einer einzelnen Zuordnung durch die Auto-Zuordnungs-Engine
/// (Engine-Planung Aenderung 4, Anhang C). Das Endprodukt der Engine-Logik:
/// Status plus die Merkmale, die in der Anzeige als Chips erscheinen.
///
/// Diagnose kommt aus der Persistierung, nicht aus der Laufzeit derselben
/// Sitzung. Jede Zuordnung, die die Engine gerade getroffen hat, liegt zum
/// Zeitpunkt des ersten Anzeigens in der Datenbank; gespeicherte Zuordnungen
/// bleiben auch nach Neustart sichtbar. Der Anzeige-Pfad ruft also nur
/// BewerteSeite (gegen den eingelesenen Zustand), nie BewerteLauf oder
/// BewerteZuordnung - die sind Sache der Engine selbst. So kann eine einmal
/// gewaehlte Bewertung nicht zwischen Anzeigen wackeln, und die Seiten-
/// bewertung kennt denselben Umbuchungsalarm wie der gesamte Abgleich.
/// </summary>
public sealed record ZuordnungsBewertung
{
    /// <summary>Einer der konstanten Werte in der Klasse.</summary>
    public string Status { get; init; } = StatusOhne;

    /// <summary>
    /// Beste Kandidatenwertung, sofern eine vorliegt; null bei
    /// <see cref="StatusOhne"/> oder bei bereits gespeicherten Zuordnungen.
    /// </summary>
    public int? Punkte { get; init; }

    /// <summary>
    /// True nur bei <see cref="StatusSicher"/>: von der Engine gewaehlt und von
    /// niemand anders beansprucht. Vorschlag bleibt false, auch wenn Bestaetigen
    /// ihn anbietet.
    /// </summary>
    public bool EngineWaehltDiese { get; init; }

    /// <summary>"zahlung", "skonto" oder "versand".</summary>
    public string Buchung { get; init; } = "zahlung";

    /// <summary>Stabile ASCII-Schluessel, nicht das Display.</summary>
    public IReadOnlyList<string> Merkmale { get; init; } = [];

    /// <summary>
    /// Status holds one of these strings. A record built without a status defaults to StatusOhne,
    /// so it reads as no match. Code that checks Status compares against these exact texts, so
    /// changing a value changes what every such check matches.
    /// </summary>
    public const string StatusSicher = "sicher";
    public const string StatusVorschlag = "vorschlag";
    public const string StatusMehrdeutig = "mehrdeutig";
    public const string StatusOhne = "ohne";
    public const string StatusZugeordnet = "zugeordnet";

    /// <summary>
    /// These keys go into Merkmale as stable ASCII text, which the display turns into badges.
    /// MerkmalSkonto has the same text as the Buchung value "skonto", but the two live in separate
    /// properties.
    /// </summary>
    public const string MerkmalSkonto = "skonto";
    public const string MerkmalTeil = "teil";
    public const string MerkmalSammel = "sammel";
    public const string MerkmalMarktplatz = "marktplatz";
    public const string MerkmalUeberzahlung = "ueberzahlung";
    public const string MerkmalDifferenz = "differenz";
    public const string MerkmalUmbuchung = "umbuchung";
}
