// Eingabe für das Abschließen eines Arbeitsberichts: die feldweisen Rückgabewerte
// des Unterschriftenformulars.
namespace BribeRio.SharedModels.Arbeitsberichte;

/// <summary>
/// MitarbeiterId is nullable; MitarbeiterName is a separate value not derived from it.
/// </summary>
public sealed record ArbeitsberichtSubmit(
    ArbeitsberichtErgebnis Ergebnis,
    string DurchgefuehrteArbeiten,
    string KundendienstLoesung,
    string Mangelbericht,
    int? MitarbeiterId,
    string MitarbeiterName);
