
/*
 * Holds one backfill run's row: firm, seed anchor and version, namespace text and status, plus
 * counters for total, successful and skipped documents, added positions and the last error.
 */
namespace BribeRio.SharedModels.Services
{
    public class E2aLaufZeile
    {
        public int DokumenteErfolgreich { get; set; }

        public int DokumenteGesamt { get; set; }

        public int DokumenteUebersprungen { get; set; }

        public int FirmaId { get; set; }

        public string LetzterFehler { get; set; } = string.Empty;

        public string NamespaceId { get; set; } = string.Empty;

        public int PositionenErgaenzt { get; set; }

        public int RunId { get; set; }

        public Guid SeedAnker { get; set; }

        public int SeedVersion { get; set; }

        public string? Status { get; set; }
    }
}
