namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Eine Ansicht des Datenkatalogs: Name, Beschreibung, nötiges Recht, SQL-Tabelle und ihre Felder.
/// </summary>
public sealed class AnalyseKiAnsicht
{
    public string Name { get; init; } = "";
    public string Beschreibung { get; init; } = "";
    public AnalyseKiRechteBereich Rechte { get; init; }
    public string SqlTabelle { get; init; } = "";
    public IReadOnlyList<AnalyseKiFeld> Felder { get; init; } = Array.Empty<AnalyseKiFeld>();

    /// <summary>Das erste Datumsfeld der Ansicht; null, wenn sie keines hat.</summary>
    public AnalyseKiFeld? Zeitachse => Felder.FirstOrDefault(f => f.Typ == AnalyseKiFeldTyp.Datum);

    /// <summary>Das Feld dieses Namens (ohne Groß-/Kleinschreibung) oder null.</summary>
    public AnalyseKiFeld? Feld(string? name) =>
        Felder.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Ob die Berechtigungen das Recht dieser Ansicht enthalten.</summary>
    public bool Erlaubt(AnalyseKiBerechtigungen rechte) => Rechte switch
    {
        AnalyseKiRechteBereich.Kunden => rechte.Kunden,
        AnalyseKiRechteBereich.Dokumente => rechte.Dokumente,
        AnalyseKiRechteBereich.Buchhaltung => rechte.Buchhaltung,
        AnalyseKiRechteBereich.Lager => rechte.Lager,
        AnalyseKiRechteBereich.Versand => rechte.Versand,
        AnalyseKiRechteBereich.Einkauf => rechte.Einkauf,
        AnalyseKiRechteBereich.Produkte => rechte.Produkte,
        _ => false,
    };
}

/// <summary>Ein Feld einer Ansicht mit seinem SQL-Ausdruck und, wo bekannt, seinen Werten.</summary>
public sealed class AnalyseKiFeld
{
    public string Name { get; init; } = "";
    public string Beschreibung { get; init; } = "";
    public AnalyseKiFeldTyp Typ { get; init; }
    public string SqlAusdruck { get; init; } = "";
    /// <summary>Bekannte Werte; ohne <see cref="WerteSindAbschliessend"/> nur ein Hinweis.</summary>
    public IReadOnlyList<string> ErlaubteWerte { get; init; } = Array.Empty<string>();
    public bool WerteSindAbschliessend { get; init; }
    public AnalyseKiWertVokabular Vokabular { get; init; }
}
