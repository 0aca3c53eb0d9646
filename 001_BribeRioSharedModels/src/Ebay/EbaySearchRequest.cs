namespace BribeRio.SharedModels.Ebay;

/// <summary>Die Filter einer eBay-Artikelsuche (Browse API).</summary>
public class EbaySearchRequest
{
    /// <summary>Nur diese Verkäufer, durch Komma oder "|" getrennt.</summary>
    public string IncludeSellers { get; set; } = "";
    /// <summary>Diese Verkäufer ausschließen, durch Komma getrennt.</summary>
    public string ExcludeSellers { get; set; } = "";
    public bool OhnePreisobergrenze { get; set; }
    public string ConditionId { get; set; } = "";
    public string BuyingOption { get; set; } = "";
    public bool BestOffer { get; set; }
    public string SellerType { get; set; } = "";
    public bool TopRatedOnly { get; set; }
    public bool ReturnsAccepted { get; set; }
    public bool AlleArtikelstandorte { get; set; }
    public string ExcludeCategoryId { get; set; } = "";
    public bool FreeShipping { get; set; }
    public bool VersandNachDeutschland { get; set; }
    public bool EbayPlus { get; set; }
    public EbayAspektFilter Kategorie { get; set; }
}
