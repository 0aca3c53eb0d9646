namespace BribeRio.Database.SqlRepository
{
    /// <summary>Eine gespeicherte Vorgangszeile einer Korrektur-Finalisierung.</summary>
    public sealed record GespeicherterFinalisierungsVorgang(Guid VorgangId, Guid EntwurfId,
        FinalisierungsVorgangStatus Status, string Hash, int? DokumentId);
}
