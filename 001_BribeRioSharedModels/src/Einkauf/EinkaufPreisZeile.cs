namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// StueckBrutto is nullable, unlike StueckNetto, so readers must handle a missing gross unit price.
/// </summary>
public sealed record EinkaufPreisZeile(string Bezeichnung, decimal Menge,
  decimal? StueckBrutto, decimal StueckNetto, decimal MwstSatz);

/// <summary>
/// Eine Position mit ihrem Index, ihrer Bezeichnung und ihrem Betrag.
/// </summary>
/// <param name="Index">Zeile in der übergebenen Liste.</param>
/// <param name="Bezeichnung">Bezeichnung der Position.</param>
/// <param name="Betrag">Betrag der Position.</param>
public sealed record EinkaufPreisOhneText(int Index, string Bezeichnung, decimal Betrag);
