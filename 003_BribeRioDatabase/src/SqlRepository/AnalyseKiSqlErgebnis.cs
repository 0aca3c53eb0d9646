/*
 * Holds the result of an analysis query: the ReaderVerbindung flag, whether the data was
 * truncated, the company, the duration in milliseconds and the result table.
 */
namespace BribeRio.Database.SqlRepository;
public sealed class AnalyseKiSqlErgebnis
{
    public bool ReaderVerbindung { get; init; }

    /// <summary>Die Daten wurden begrenzt.</summary>
    public bool Abgeschnitten { get; init; }

    public int FirmaId { get; init; }

    /// <summary>Dauer in Millisekunden.</summary>
    public long DauerMs { get; init; }

    public BribeRio.Database.Analyse.Ki.AnalyseKiTabelle Tabelle { get; init; } = new();
}
