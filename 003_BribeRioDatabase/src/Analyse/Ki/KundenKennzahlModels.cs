using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Ein Parameter einer Kunden-Kennzahl mit erlaubten Werten und Standardwert.
/// </summary>
public sealed class KundenKennzahlParameter
{
    public string Name { get; init; } = "";
    public string Beschreibung { get; init; } = "";
    public string Standardwert { get; init; } = "";
    /// <summary>
    /// Values are compared case-insensitively against this list, and the validator stores the
    /// spelling given here.
    /// </summary>
    public IReadOnlyList<string> ErlaubteWerte { get; init; } = Array.Empty<string>();
}

/// <summary>
/// EINE harte, katalogisierte Kunden-Kennzahl. Die KI fordert Kennzahlen nur
/// aus dem Katalog an.
/// </summary>
public sealed class KundenKennzahl
{
    public string Key { get; init; } = "";
    public string Titel { get; init; } = "";
    public string VorschauErklaerung { get; init; } = "";
    /// <summary>
    /// Shown when a value is null or a database null.
    /// </summary>
    public string LeerText { get; init; } = "–";
    public KundenKennzahlFormat Format { get; init; }
    public AnalyseKiRechteBereich Rechte { get; init; }
    public IReadOnlyList<KundenKennzahlParameter> Parameter { get; init; } = Array.Empty<KundenKennzahlParameter>();

    /// <summary>Rechtecheck gegen EXAKT die vorhandenen Berechtigungs-Bits (kein "alles visible").</summary>
    public bool Erlaubt(AnalyseKiBerechtigungen r) => Rechte switch
    {
        AnalyseKiRechteBereich.Kunden => r.Kunden,
        AnalyseKiRechteBereich.Dokumente => r.Dokumente,
        AnalyseKiRechteBereich.Buchhaltung => r.Buchhaltung,
        AnalyseKiRechteBereich.Lager => r.Lager,
        AnalyseKiRechteBereich.Versand => r.Versand,
        AnalyseKiRechteBereich.Einkauf => r.Einkauf,
        _ => false
    };

    /// <summary>
    /// Case-insensitive; on duplicate names the first parameter wins.
    /// </summary>
    public KundenKennzahlParameter? Param(string name) =>
        Parameter.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
}

public sealed class KundenKennzahlAnforderung
{
    public string Kennzahl { get; init; } = "";
    /// <summary>Parameter; Standardwerte werden in der Validierung ergänzt.</summary>
    public IReadOnlyDictionary<string, string> Parameter { get; init; } =
        new Dictionary<string, string>();
    /// <summary>
    /// Die Kennzahl darf mehrfach mit anderen Parametern vorkommen — deshalb
    /// optionaler eindeutiger Schlüssel (case-insensitiv). Leer = Kennzahl-Name.
    /// </summary>
    public string SpaltenKey { get; init; } = "";
}

public sealed class KundenKennzahlErgebnis
{
    /// <summary>Stichtag des Abrufs.</summary>
    public DateTime Stand { get; init; }
    /// <summary>Werte[SpaltenKey][KundenId].</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<int, object?>> Werte { get; init; } =
        new Dictionary<string, IReadOnlyDictionary<int, object?>>();
    /// <summary>
    /// Keyed by column key, like Werte.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fehler { get; init; } = new Dictionary<string, string>();
}
