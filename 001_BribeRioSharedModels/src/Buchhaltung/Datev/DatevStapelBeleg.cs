namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Gebundener Beleg in einem Archiv-Eintrag.
/// Alle Felder sind unveraenderliche <c>init</c>-only-Properties.
/// </summary>
public sealed record DatevStapelBeleg(
    int BelegId,
    string Fingerabdruck,
    string Belegfeld1,
    decimal Brutto,
    int Zeilen);
