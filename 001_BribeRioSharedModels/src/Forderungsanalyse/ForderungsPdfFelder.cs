namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Die im PDF gefundenen Rohwerte mit Herkunft (Seite). Nicht gefundene
/// Felder sind <c>null</c>.
/// </summary>
public sealed record ForderungsPdfFelder
{
    /// <summary>Rechnungsnummer.</summary>
    public ForderungsPdfFeld<string>? Rechnungsnummer { get; init; }

    /// <summary>Gesamtbetrag als decimal.</summary>
    public ForderungsPdfFeld<decimal>? Gesamtbetrag { get; init; }

    /// <summary>Zahlungsziel in Tagen.</summary>
    public ForderungsPdfFeld<int>? ZahlungszielTage { get; init; }

    /// <summary>Faelligkeitsdatum.</summary>
    public ForderungsPdfFeld<System.DateTime>? FaelligAm { get; init; }

    /// <summary>Bestellnummer.</summary>
    public ForderungsPdfFeld<string>? Bestellnummer { get; init; }
}
