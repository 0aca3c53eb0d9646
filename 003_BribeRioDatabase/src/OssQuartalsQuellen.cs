using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database;

/// <summary>
/// Quellen fuer den OSS-Quartals-Ablauf an der Datenbank: Meldungen, Ledger,
/// Revision, Dokumente, Teilrechnungs-Index; die Konfiguration kommt als Abruf.
/// </summary>
public sealed class OssQuartalsQuellen
{
    /// <summary>
    /// Both repositories are required; unlike Revision, Dokumente and Teilrechnungen, they cannot
    /// be left null by leaving them out.
    /// </summary>
    public required IOssMeldungRepository Meldungen { get; init; }
    public required IOssLedgerRepository Ledger { get; init; }

    /// <summary>Optional.</summary>
    public IOssAuditRepository? Revision { get; init; }

    /// <summary>Optional.</summary>
    public IDokumenteRepository? Dokumente { get; init; }

    /// <summary>Optional.</summary>
    public IOssTeilrechnungsQuelle? Teilrechnungen { get; init; }

    /// <summary>Liest den Konfigurationsstand von der Datenbank.</summary>
    public required Func<CancellationToken, Task<OssKonfigurationsStand>> Konfiguration { get; init; }

    /// <summary>
    /// Required so a caller cannot silently fall back to the int default of 0 by leaving it out.
    /// </summary>
    public required int FirmaId { get; init; }

    /// <summary>Abhaengige Zeit; in Tests fest, sonst UTC jetzt.</summary>
    public Func<DateTime> JetztUtc { get; init; } = () => DateTime.UtcNow;
}
