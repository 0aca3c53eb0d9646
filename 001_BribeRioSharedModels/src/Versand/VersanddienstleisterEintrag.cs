namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Ein Eintrag der Versanddienstleister-Auswahl: Code und Anzeigetext.
/// </summary>
public sealed record VersanddienstleisterEintrag(string Code, string Anzeige);
