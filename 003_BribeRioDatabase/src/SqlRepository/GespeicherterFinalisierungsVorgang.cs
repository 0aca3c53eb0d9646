namespace BribeRio.Database.SqlRepository
{
    /// <summary>Eine gespeicherte Vorgangszeile einer Korrektur-Finalisierung.</summary>
    public sealed record GespeicherterFinalisierungsVorgang(Guid VorgangId, Guid EntwurfId,
        FinalisierungsVorgangStatus Status, string Hash, int? DokumentId);
}

namespace BribeRio.Database.SqlRepository
{
    /// <summary>Status einer Finalisierungs-Vorgangszeile, wie ihn die Spalte Status als Text führt.</summary>
    public enum FinalisierungsVorgangStatus
    {
        Started,
        Completed,
    }
}
