using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Services
{
    /// <summary>Prüft und führt das Nachtragen der Positionskennungen je Firma aus.</summary>
    public interface IE2aPositionIdBackfillService
    {
        Task<E2aWartungsStand> PruefeAsync(int firmaId, CancellationToken abbruch = default);

        /// <summary>
        /// Covers both a new run and continuing an existing one. E2aUiMeldungCode has RunStarted
        /// and RunContinued for the two cases.
        /// </summary>
        Task<E2aLaufBericht> StarteOderSetzeFortAsync(int firmaId, E2aLaufOptionen optionen, CancellationToken abbruch = default);
    }
}
