namespace BribeRio.SharedModels.TeamChat;

/// <summary>
/// Ein Popup-Eintrag: <see cref="Verweis"/> plus die zwei Zeilen, die der Client rendert.
/// <see cref="Kurz"/> ist die eingesetzte Kurztaste ("@Rechnung 2026-1001"), damit die
/// Zeile zu dem passt, was tatsächlich im Text steht.
/// </summary>
public sealed record ChatTreffer(
    ChatVerweis Verweis,
    string Zeile1,
    string Zeile2,
    string Kurz);
