/*
 * Immutable request to save an eBay template, carrying the request and template ids, Stand, name,
 * note, an optional AusAngebot reference, the field list with its values, an optional
 * price-suggestion choice and the field patterns to remove.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BribeRio.SharedModels.Steuerung;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Auftrag für <c>vorlage.speichern</c>.
/// </summary>
public sealed record EbayVorlageSpeichernAuftrag
{
    public string AnfrageId { get; init; } = "";
    public string VorlageId { get; init; } = "";
    public string Stand { get; init; } = "";
    public string Name { get; init; } = "";
    public string Notiz { get; init; } = "";
    public EbayBezug? AusAngebot { get; init; }
    /// <summary>
    /// Defaults to an empty array, so it is never null unless set that way.
    /// </summary>
    public IReadOnlyList<string> Felder { get; init; } = System.Array.Empty<string>();
    public EbayAenderung Werte { get; init; } = new();
    public EbayPreisvorschlagProzentWahl? Preisvorschlag { get; init; }
    /// <summary>
    /// Die Muster der Merkmale, die diese Vorlage nicht (mehr) trägt.
    /// </summary>
    public IReadOnlyList<string> FelderEntfernen { get; init; } = System.Array.Empty<string>();
}
