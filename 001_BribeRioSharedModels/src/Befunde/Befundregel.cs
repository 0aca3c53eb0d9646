namespace BribeRio.SharedModels.Befunde;

/// <summary>Eine Regel des Katalogs <see cref="Befundregeln"/>.</summary>
public sealed record Befundregel(
    string Kennung,
    string Gruppe,
    string Dringlichkeit,
    string Titel,
    string Erklaerung,
    string Handlungshinweis);
