namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>Ein konkreter Beleg, der bereits in einem DATEV-Stapel exportiert wurde.</summary>
public sealed record DatevExportierterBeleg(
    int BelegId,
    /// <summary>Fingerabdruck des Belegs zum Zeitpunkt des Exports.</summary>
    string Fingerabdruck,
    /// <summary>Stapel, dem der Export diesen Beleg zugewiesen hat.</summary>
    int StapelId,
    /// <summary>UTC-Zeitpunkt der Stapel-Entstehung.</summary>
    DateTime StapelErstelltAmUtc);
