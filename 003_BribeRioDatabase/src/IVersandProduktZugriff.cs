using BribeRio.SharedModels;

namespace BribeRio.Database
{
    /// <summary>
    /// Der Teil von IProdukteRepository, den der Versand liest.
    /// </summary>
    public interface IVersandProduktZugriff
    {
        Task<Produkt> GetProduktByIdAsync(int id);
    }
}
