using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Aufschlüsselung einer Steuerkorrektur-Berechnung pro Steuersatz:
/// Σ Netto und Σ Steuer beider sich aufhebender Korrektur-Positionen
/// (Original-Position mit negativer Menge + Neu-Position mit neuer Behandlung).
/// </summary>
public sealed record SteuerBucketSumme(decimal Steuersatz, decimal Netto, decimal Ust);

/// <summary>
/// Ergebnis der reinen Beleg-Steuerkorrektur-Berechnung:
/// Korrektur-Zeilen (Original negativ + Neu-Position),
/// Deltas (Netto/USt/Brutto), Korrektur-Modus und Bereinigung pro Steuersatz.
/// PURE – keine Persistenz.
/// </summary>
public sealed record SteuerkorrekturErgebnis(
    IReadOnlyList<SteuerkorrekturZeile> Zeilen,
    decimal NettoDelta,
    decimal UstDelta,
    decimal BruttoDelta,
    KorrekturRichtung Richtung,
    IReadOnlyList<SteuerBucketSumme> ProSteuersatz);
