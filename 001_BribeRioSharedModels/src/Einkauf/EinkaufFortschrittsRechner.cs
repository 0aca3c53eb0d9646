namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Eine Stufe der Linie: was sie ist, welche Farbe sie trägt, welchen
/// Namen, und wie weit der Vorgang dort ist. Reine Ermittlungsdaten — keine
/// UI-Typen.
/// </summary>
public sealed class EinkaufStation
{
    /// <summary>
    /// The constructor is internal, so stations are only built inside this assembly.
    /// </summary>
    internal EinkaufStation(EinkaufStationArt art, StationZustand zustand, StationTon ton, string textSchluessel)
    {
        Art = art;
        Zustand = zustand;
        Ton = ton;
        TextSchluessel = textSchluessel;
    }

    /// <summary>
    /// IstFertig looks at this kind on the last main-line stage. A line that does not end in
    /// Abgeschlossen never counts as finished.
    /// </summary>
    public EinkaufStationArt Art { get; }

    /// <summary>Wie weit der Vorgang dort gediehen ist.</summary>
    public StationZustand Zustand { get; }

    /// <summary>Welche Farbe die Stufe tragen soll.</summary>
    public StationTon Ton { get; }

    /// <summary>Der Schlüssel des Namens der Stufe.</summary>
    public string TextSchluessel { get; }

    /// <summary>Ob der Vorgang dort angekommen ist (erledigt oder gerade am Cursor).</summary>
    public bool IstErreicht => Zustand != StationZustand.Offen;
}

/// <summary>
/// Eine Stufe der Hauptlinie mit ihrer Nummer und ihrer Lage auf der Linie.
/// </summary>
public sealed record EinkaufStationMarke(
    EinkaufStation Station,
    int Nummer,
    bool IstErste,
    bool IstLetzte
)
{
    /// <summary>Die erste Stufe hat links keinen Anschluss.</summary>
    public bool HatLinieLinks => !IstErste;

    /// <summary>Die letzte Stufe hat rechts keinen Anschluss.</summary>
    public bool HatLinieRechts => !IstLetzte;
}
