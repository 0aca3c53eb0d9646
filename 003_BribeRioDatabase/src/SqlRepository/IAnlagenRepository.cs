using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

public interface IAnlagenRepository
{
    Task<List<Anlagegut>> GetAlleAsync();

    Task<List<Anlagegut>> GetZuBelegAsync(int quellBelegId);

    Task<int> AnlegenAsync(Anlagegut gut);

    Task<AnlagegutAenderungsStand> AendernAsync(Anlagegut gelesen, Anlagegut geaendert);

    /// <summary>
    /// Liefert die Anlagegueter fuer das Formular. Die Standardimplementierung meldet,
    /// dass dieser Abruf nicht unterstuetzt wird.
    /// </summary>
    public virtual Task<List<Anlagegut>> GetAlleFuerFormularAsync() =>
        Task.FromException<List<Anlagegut>>(new System.NotSupportedException(
            "Dieser Anlagenzugriff unterstützt noch keinen verifizierbaren Formularabruf."));
}
