using System;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Anforderung zur Finalisierung einer R-Korrektur.
/// </summary>
/// <param name="FinalisierungsVorgangId">Vorgangsnummer der Finalisierung.</param>
/// <param name="KorrekturEntwurfId">Id des Korrekturentwurfs.</param>
/// <param name="BusinessPayloadHash">Hash des Businessinhalts.</param>
public sealed record FinalisierungsAnforderung(
    Guid FinalisierungsVorgangId,
    Guid KorrekturEntwurfId,
    string BusinessPayloadHash);
