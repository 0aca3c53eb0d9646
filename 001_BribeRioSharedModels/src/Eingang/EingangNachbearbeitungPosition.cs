namespace BribeRio.SharedModels.Eingang;

/// <summary>
/// Führt die datensatzgeschützte fachliche Nachbearbeitung eines bereits gebuchten Eingangs aus.
/// Diese Operation ist kein Update auf Eingangsvorgang oder Eingangsposition.
/// </summary>
public sealed record EingangNachbearbeitungPosition(
    int EingangspositionId,
    long ErwarteteRowVersion,
    string? Bezeichnung,
    decimal Menge,
    string? Einheit,
    string? Seriennummer,
    string? Chargennummer,
    string? Inventarnummer,
    EingangEigentumsart Eigentumsart,
    EingangZustandsklasse Zustandsklasse,
    bool ZustandWieErwartet,
    string? Zustand,
    string? Zubehoer,
    string? Zielort,
    string? Notiz);
