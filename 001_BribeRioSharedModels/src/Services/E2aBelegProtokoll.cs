
/*
 * Holds the log entry for one document in a backfill run: status, fingerprints and concurrency
 * markers before and after, count of added positions, block reason and error text. The strings
 * start empty; only Status may be null.
 */
namespace BribeRio.SharedModels.Services
{
    public class E2aBelegProtokoll
    {
        public string AlterFingerprint { get; set; } = string.Empty;

        public string AlterRowVer { get; set; } = string.Empty;

        public int AnzahlErgaenzterPositionen { get; set; }

        public int DokumentId { get; set; }

        public string Fehler { get; set; } = string.Empty;

        public string NeuerFingerprint { get; set; } = string.Empty;

        public string NeuerRowVer { get; set; } = string.Empty;

        public int RunId { get; set; }

        public string Sperrgrund { get; set; } = string.Empty;

        public string? Status { get; set; }
    }
}
