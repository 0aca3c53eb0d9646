using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>Ein Preisvergleich gegen den eBay-Markt.</summary>
public sealed record EbayPreisvergleichAuftrag
{
    /// <summary>Der Artikel (eBay-Bezug, angelegt) — entweder Bezug oder Gtin.</summary>
    public EbayBezug? Bezug { get; init; }

    /// <summary>Freier GTIN/EAN-Anker.</summary>
    public string? Gtin { get; init; }

    /// <summary>Freie Suche (ohne Bezug/GTIN).</summary>
    public string? Suchtext { get; init; }

    /// <summary>Zustand (eBay-ID).</summary>
    public int? ZustandId { get; init; }
}

public sealed record EbayAuftraegeAuftrag
{
    public string AnfrageId { get; init; } = "";

    /// <summary>True: nur offene Listings; false: offene plus beendete/verkaufte (Historie).</summary>
    public bool NurOffene { get; init; }

    /// <summary>
    /// Stays 20 when the field is absent from the JSON, because deserialisation keeps the
    /// initializer value.
    /// </summary>
    public int Anzahl { get; init; } = 20;
}

public sealed record EbayEntwurfAuftrag
{
    public string AnfrageId { get; init; } = "";

    public int? ProduktId { get; init; }

    /// <summary>Die eigene Angebotsvorlage des Kontos.</summary>
    public EbayBezug? Vorlage { get; init; }

    /// <summary>True: ein zweites Angebot am selben Konto erlaubt.</summary>
    public bool DoppeltErlaubt { get; init; }

    public EbayAenderung? Aenderung { get; init; }

    /// <summary>
    /// Omitted from the JSON entirely when null, instead of being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AngebotsvorlageId { get; init; }
}

public sealed record EbayAendernAuftrag
{
    /// <summary>
    /// Defaults to an empty instance, so Bezug is not null when the field is absent.
    /// </summary>
    public EbayBezug Bezug { get; init; } = new();

    public string Stand { get; init; } = "";

    /// <summary>Die Aenderung als eigener Block an die Spitze des alten Textes.</summary>
    public EbayAenderung Aenderung { get; init; } = new();

    /// <summary>
    /// Omitted from the JSON when null, as in the draft request.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AngebotsvorlageId { get; init; }
}

public sealed record EbayPruefenAuftrag
{
    public EbayBezug Bezug { get; init; } = new();

    public bool BeiEbay { get; init; }
}

/// <summary>
/// Carries no data, so it serialises as an empty JSON object and only its type tells the job apart.
/// </summary>
public sealed record EbayAbgleichenAuftrag;

public sealed record EbayZeigenAuftrag
{
    public string Ziel { get; init; } = "";

    public EbayBezug Bezug { get; init; } = new();

    /// <summary>
    /// Stays "liste" when the field is absent from the JSON.
    /// </summary>
    public string Ansicht { get; init; } = "liste";

    public string? Suche { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AngebotsvorlageId { get; init; }
}
