using System.Collections.Generic;
using BribeRio.SharedModels;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Eine Grundlage in der Feststellungsansicht.
///
/// Neben dem gekürzten Fingerabdruck für die Spalte bleibt die ungekürzte
/// Prüfsumme erhalten.
/// </summary>
public sealed class EuerGrundlagenAnsichtZeile
{
    public string Traeger { get; init; } = string.Empty;

    /// <summary>
    /// Kept as text so the view column is not tied to a numeric type.
    /// </summary>
    public string TraegerId { get; init; } = string.Empty;

    /// <summary>
    /// The shortened form for the column; it alone is not enough to compare checksums.
    /// </summary>
    public string Fingerabdruck { get; init; } = string.Empty;

    /// <summary>
    /// The untruncated checksum is kept next to the short one, so a comparison can use the full
    /// value.
    /// </summary>
    public string FingerabdruckVoll { get; init; } = string.Empty;
}

/// <summary>
/// Eine Feststellung in der Feststellungsansicht.
/// </summary>
public sealed class EuerFeststellungsAnsichtZeile
{
    /// <summary>
    /// Der Schlüssel der Feststellung.
    /// </summary>
    public int Id { get; init; }

    public string Nummer { get; init; } = string.Empty;

    public string Wirtschaftsjahr { get; init; } = string.Empty;

    public string Zeitraum { get; init; } = string.Empty;

    public string ErstelltVon { get; init; } = string.Empty;

    /// <summary>
    /// Kept as preformatted text, like the other display fields of this row.
    /// </summary>
    public string ErstelltAm { get; init; } = string.Empty;

    public string RegelVersion { get; init; } = string.Empty;

    /// <summary>
    /// The shortened rule-state fingerprint for the column; RegelstandVoll keeps the full one.
    /// </summary>
    public string Regelstand { get; init; } = string.Empty;

    /// <summary>Der ungekürzte Regelstand.</summary>
    public string RegelstandVoll { get; init; } = string.Empty;

    public string Wirtschaftsjahresbeginn { get; init; } = string.Empty;

    public string UmsatzsteuerstatusZeile { get; init; } = string.Empty;

    public string WirtschaftsjahrZeile { get; init; } = string.Empty;

    public string Anlass { get; init; } = string.Empty;

    /// <summary>
    /// Was diese Feststellung ersetzt — Berichtigung, ohne Löschen.
    /// </summary>
    public string Kette { get; init; } = string.Empty;

    /// <summary>
    /// Die Feststellung erklärt genau den gefragten Zeitraum.
    /// </summary>
    public bool ErklaertDenGefragtenZeitraum { get; init; }

    /// <summary>
    /// Es gibt für diesen Zeitraum eine neuere Feststellung.
    /// </summary>
    public bool IstUeberholt { get; init; }

    /// <summary>
    /// Die Grundlagen dieser Feststellung: je aufgenommenem Träger der Fingerabdruck,
    /// so wie er zum Zeitpunkt des Festschreibens festgehalten wurde.
    /// </summary>
    public IReadOnlyList<EuerGrundlagenAnsichtZeile> Grundlagen { get; init; } = System.Array.Empty<EuerGrundlagenAnsichtZeile>();
}
