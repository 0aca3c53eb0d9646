namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Einzelner PDF-Feldfund: Wert plus Seite der Fundstelle.
/// </summary>
public sealed record ForderungsPdfFeld<T>(T Wert, int Seite);
