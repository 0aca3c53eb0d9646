namespace BribeRio.SharedModels.Services;

/// <summary>Eine frühere Korrektur desselben Belegs, wie sie der Mengenvergleich liest.</summary>
public sealed class KorrekturVorgaenger
{
    public KorrekturVorgaenger(string anzeigeReferenz, int? status, Positionswirkung wirkung, IReadOnlyList<KorrekturVorgaengerZeile> zeilen)
    {
        Anzeige = anzeigeReferenz;
        KorrekturstatusCode = status;
        Wirkung = wirkung;
        Zeilen = zeilen;
    }

    /// <summary>"Nr. 12" oder "Id 345".</summary>
    public string Anzeige { get; }
    public int? KorrekturstatusCode { get; }
    public Positionswirkung Wirkung { get; }
    public IReadOnlyList<KorrekturVorgaengerZeile> Zeilen { get; }
}

/// <summary>Eine Zeile einer früheren Korrektur: Bezug, Menge und Wert.</summary>
public sealed record KorrekturVorgaengerZeile(string? BezugsPositionId, decimal Menge, decimal? WertNetto, decimal? WertBrutto);

/// <summary>Eine Zeile des aktuellen Korrekturbelegs.</summary>
public sealed class KorrekturAktuelleZeile
{
    public string? BezugsPositionId { get; init; }
    public decimal Menge { get; init; }
    public decimal? WertNetto { get; init; }
    public decimal? WertBrutto { get; init; }
    public Positionswirkung Wirkung { get; init; }
}

/// <summary>Die Gegenüberstellung je Originalposition.</summary>
public sealed record MengenVergleichsErgebnis(
    IReadOnlyList<MengenVergleichsZeile> Zeilen,
    IReadOnlyList<string> Meldungen,
    bool VorgaengerBlockiert,
    IReadOnlyList<KorrekturMeldung> KorrekturMeldungen);

/// <summary>Original, frühere Korrekturen, aktuelle Korrektur und Rest einer Position.</summary>
public sealed record MengenVergleichsZeile(
    string PositionId,
    string Bezeichnung,
    decimal Original,
    decimal Bereits,
    decimal Aktuell,
    decimal Verbleibend,
    bool IstPauschale,
    PositionsWert OriginalWert,
    PositionsWert BereitsWert,
    PositionsWert AktuellWert);

/// <summary>Wie eine Korrekturzeile auf die Menge wirkt.</summary>
public static class KorrekturPositionsProjektor
{
    public readonly record struct Projektion(decimal MengenDelta);

    /// <summary>Eine mengenbezogene Zeile ändert die Menge, eine wertbezogene nicht.</summary>
    public static Projektion Projiziere(decimal menge, Positionswirkung wirkung) =>
        new(wirkung == Positionswirkung.Mengenbezogen ? menge : 0m);
}

/// <summary>
/// Ob der Status einer früheren Korrektur auf die Menge wirkt (<see cref="RechnungskorrekturStatus"/>):
/// mit Bezug wirksam, Entwurf und ohne Bezug unwirksam; storniert, unbekannt oder ohne Status blockierend.
/// </summary>
public static class MengenwirksamkeitRegel
{
    public static MengenwirksamkeitsKlasse Klassifiziere(int? korrekturstatusCode) => korrekturstatusCode switch
    {
        (int)Enums.RechnungskorrekturStatus.MitBezug => MengenwirksamkeitsKlasse.Wirksam,
        (int)Enums.RechnungskorrekturStatus.Entwurf or (int)Enums.RechnungskorrekturStatus.OhneBezug => MengenwirksamkeitsKlasse.Unwirksam,
        _ => MengenwirksamkeitsKlasse.Blockierend,
    };
}

public static class LeistungNichtErbrachtRegeln
{
    /// <summary>Eine Position mit Abrechnungseinheit oder Einheit "Pauschal" ist eine Pauschale.</summary>
    public static Enums.LeistungspositionArt ErmittlePositionsart(DokumentPositionSnapshot position) =>
        position != null
        && (string.Equals(position.AbrechnungsEinheit?.Trim(), "Pauschal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(position.Einheit?.Trim(), "Pauschal", StringComparison.OrdinalIgnoreCase))
            ? Enums.LeistungspositionArt.Pauschale
            : Enums.LeistungspositionArt.Menge;
}
