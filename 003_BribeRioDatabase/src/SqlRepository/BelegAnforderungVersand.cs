using System;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Was nach dem Versand festzuhalten ist: die beim Versand entstandene Kennung, der
/// Stempel und die Fälligkeit der Nachfrage.
/// </summary>
public sealed record BelegAnforderungVersand(
    string? MessageId,
    int? KontoId,
    string? Empfaenger,
    string Betreff,
    string? SignaturHtml,
    DateTime GesendetAm,
    int NachfassenTage,
    DateTime? NachfassenAm);
