/*
 * Declares async reading, creating and changing of fixed-asset records; listing per source
 * document uses that document's id.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

public interface IAnlagenRepository
{
    Task<List<Anlagegut>> GetAlleAsync();
    Task<List<Anlagegut>> GetZuBelegAsync(int quellBelegId);
    Task<int> AnlegenAsync(Anlagegut gut);
    Task<bool> AendernAsync(Anlagegut gut);
}
