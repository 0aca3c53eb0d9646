namespace BribeRio.SharedModels.Lager.Belegkette;

/// <summary>Ein Beleg der Kette: Nummer, Datum, Herkunft, wer ihn angelegt hat und die eBay-Bestellung (-1 ohne).</summary>
public sealed record BelegketteRechnung(int Nr, DateTime? Datum, string? Herkunft, string? AngelegtVon, long EbayOrderId);
