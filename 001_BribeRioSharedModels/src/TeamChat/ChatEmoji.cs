namespace BribeRio.SharedModels.TeamChat;

/// <summary>
/// Ein Piktogramm: das Zeichen, der Code (:code:) und die Suchworte.
/// </summary>
public sealed record ChatEmoji(string Zeichen, string Code, IReadOnlyList<string> Woerter);
