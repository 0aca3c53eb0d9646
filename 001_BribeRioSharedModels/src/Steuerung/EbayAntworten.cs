/*
 * Immutable request records with init-only properties, filled by object initializers; each
 * property left unset keeps its declared default, such as an empty string, 50 or 30.
 */
namespace BribeRio.SharedModels.Steuerung;

public sealed record EbayArtikelAuftrag
{
    /// <summary>Titel oder Artikelnummer.</summary>
    public string Suche { get; init; } = "";
    public bool NurOhneAngebot { get; init; }
    public bool NurMitBestand { get; init; }
    public int Anzahl { get; init; } = 50;
}

public sealed record EbayKategorieSucheAuftrag
{
    public string Text { get; init; } = "";
}

public sealed record EbayKategorieRegelnAuftrag
{
    public string KategorieId { get; init; } = "";
    public int WerteJeMerkmal { get; init; } = 30;
}

public sealed record EbayKatalogAuftrag
{
    /// <summary>
    /// Gtin, Mpn and Marke have no initializer, so they stay null when unset, unlike the
    /// empty-string defaults elsewhere.
    /// </summary>
    public string Gtin { get; init; }
    public string Mpn { get; init; }
    public string Marke { get; init; }
}

public sealed record EbayNachschlagenAuftrag
{
    public string Art { get; init; } = "";
    public EbayBezug Bezug { get; init; } = new();
}
