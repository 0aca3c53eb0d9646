using BribeRio.SharedModels;

namespace BribeRio.Database
{
    /// <summary>
    /// Der Teil von IKundenRepository, den der Versand liest: ein Kunde und seine Lieferadressen.
    /// </summary>
    public interface IVersandKundenZugriff
    {
        Task<Kunde> GetKundeByIdAsync(int id);
        Task<List<KundeLieferadresse>> GetLieferadressenAsync(int kundeId);
    }
}
