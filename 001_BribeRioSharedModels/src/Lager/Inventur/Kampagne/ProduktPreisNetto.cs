namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>Die aktuellen Netto-Preise eines Produkts für die Inventurbewertung.</summary>
    public sealed record ProduktPreisNetto(decimal EkNetto, decimal VkNetto);
}
