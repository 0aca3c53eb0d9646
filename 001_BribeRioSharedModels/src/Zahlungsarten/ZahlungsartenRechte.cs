namespace BribeRio.SharedModels.Zahlungsarten;

/// <summary>Die Rechteprüfungen rund um die Zahlungsarten.</summary>
public sealed record ZahlungsartenRechte(
    Func<ZahlungsartKontext, CancellationToken, Task<bool>> DarfAnlegen,
    Func<CancellationToken, Task<bool>> DarfEinstellen,
    Func<CancellationToken, Task<bool>> DarfKundenAendern);
