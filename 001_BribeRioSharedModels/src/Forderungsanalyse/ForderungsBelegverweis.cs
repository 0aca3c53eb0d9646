namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>Verweis auf einen verlinkten Beleg (eindeutig per Id; Nr = Rechnungsnummer).</summary>
public sealed record ForderungsBelegverweis(
    int Id,
    string Nr,
    string Typ,
    DateTime? Datum,
    decimal? Betrag = null);
