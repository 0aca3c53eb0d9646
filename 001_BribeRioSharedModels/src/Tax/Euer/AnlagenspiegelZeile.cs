using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Eine Zeile des Anlagenspiegels zum Wirtschaftsjahr: die aus dem Register abgeleiteten
/// Bauteile (Anschaffungskosten, Buchwert am Jahresanfang, Zu- und Abgänge, AfA, Buchwert
/// am Jahresende) plus die Registerverweise der Zeile. BuchwertEnde ist
/// BuchwertAnfang + Zugang - Abgang - AfA.
/// </summary>
public sealed class AnlagenspiegelZeile
{
    /// <summary>
    /// Only the components are set by init. The end book value always follows from them and cannot
    /// be set separately.
    /// </summary>
    public decimal Anschaffungskosten { get; init; }
    public decimal BuchwertAnfang { get; init; }
    public decimal Zugang { get; init; }
    public decimal Abgang { get; init; }
    public decimal Afa { get; init; }
    /// <summary>
    /// The end value is computed on each read, not stored. With 1000 at the start, no additions or
    /// disposals, and 200 depreciation, it is 800.
    /// </summary>
    public decimal BuchwertEnde => BuchwertAnfang + Zugang - Abgang - Afa;

    /// <summary>Das Anschaffungsdatum der Zeile, falls bekannt.</summary>
    public System.DateTime? Anschaffungsdatum { get; init; }

    /// <summary>Die Bezeichnung der Zeile.</summary>
    public string Bezeichnung { get; init; } = string.Empty;

    /// <summary>Die Art der Zeile.</summary>
    public AnlagenspiegelArt Art { get; init; } = AnlagenspiegelArt.Einzelgut;

    /// <summary>Die Registerzeile des Guts.</summary>
    public int RegisterId { get; init; }

    /// <summary>Der Quellbeleg des Guts.</summary>
    public int QuellBelegId { get; init; }
}
