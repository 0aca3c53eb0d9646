/*
 * Types for a backfill run per company: a verdict on whether a run may start, a finding for each
 * document and one for the whole run, UI message codes, a storage contract and the service
 * contract. The service checks the state through PruefeAsync and starts or continues a run through
 * StarteOderSetzeFortAsync, both keyed by firmaId. The storage contract covers the seed anchor and
 * the run rows. It also covers the open document IDs of a run and reading a document. Other calls
 * save the positions JSON and row version from before a write, then write the positions, read them
 * back and log each document.
 */
namespace BribeRio.SharedModels.Services;

/// <summary>
/// Erlaubt is member 0, so a verdict that was never set reads as allowed.
/// </summary>
public enum E2aAktionsUrteil
{
    Erlaubt,
    KeinAdministrator,
    SchemaNichtBereit,
    SicherungNichtBestaetigt,
    FirmaGesperrt,
    NichtsZuTun,
    LaeuftBereits,
}

/// <summary>
/// Apart from Stempeln and OhnePositionen, every member starts with Uebersprungen or Gesperrt,
/// which splits the findings into skipped and blocked documents.
/// </summary>
public enum E2aBefund
{
    Stempeln,
    OhnePositionen,
    UebersprungenEntwurf,
    UebersprungenBereitsVollstaendig,
    GesperrtOhneSeedAnker,
    GesperrtOhneBelegnummer,
    GesperrtOhneBelegdatum,
    GesperrtSeedKollision,
    GesperrtKennungBereitsVergeben,
    GesperrtOhneDokumenttyp,
    GesperrtPositionenUnlesbar,
}

/// <summary>
/// Bearbeitet is member 0 and is the only member that does not name a reason a run found nothing or
/// was held back.
/// </summary>
public enum E2aLaufBefund
{
    Bearbeitet,
    KeineKandidaten,
    SeedMandantenankerGeaendert,
    KeinSeedAnker,
    KeineFirma,
    SicherungNichtBestaetigt,
}

/// <summary>
/// Most codes are grouped by the prefixes Schema, Plan, Start and Run; LastRunError,
/// SeedVersionMismatch, CompanyLockUnknown and BackupConfirmation stand outside those groups.
/// </summary>
public enum E2aUiMeldungCode
{
    SchemaCompanyMissing,
    SchemaTableMissing,
    SchemaDocumentColumnMissing,
    SchemaCompanyColumnMissing,
    SchemaPositionColumnMissing,
    SchemaPositionColumnInvalid,
    SchemaRowVersionMissing,
    SchemaRowVersionTypeInvalid,
    SchemaRowVersionTypeUnknown,
    SchemaRowVersionNullable,
    SchemaDetailsUnavailable,
    LastRunError,
    SeedVersionMismatch,
    CompanyLockUnknown,
    PlanDraft,
    PlanPositionsUnreadable,
    PlanNoPositions,
    PlanAlreadyComplete,
    PlanNoSeed,
    PlanNoDocumentType,
    PlanNoDocumentNumber,
    PlanNoDocumentDate,
    PlanSeedCollision,
    PlanIdentifierCollision,
    PlanWillWrite,
    BackupConfirmation,
    StartAllowed,
    StartAdminOnly,
    StartSchemaNotReady,
    StartCompanyLocked,
    StartBackupRequired,
    StartNothingToDo,
    StartAlreadyRunning,
    StartUnknown,
    RunNoCompany,
    RunBackupMissing,
    RunNoSeed,
    RunSeedAnchorMismatch,
    RunSeedVersionMismatch,
    RunStarted,
    RunContinued,
    RunNoCandidates,
    RunLimitReached,
    RunCancelledDuringDocument,
    RunDocumentError,
    RunCompleted,
    RunDocumentLocked,
    RunStorageError,
    RunConcurrencyConflict,
    RunPostflightFailed,
    RunDocumentWritten,
    RunCancellationRequested,
    RunUnhandledError,
    RunSummary,
}

public interface IE2aBackfillSpeicher
{
    /// <summary>
    /// Returns a Guid for the company, either fetching the existing seed anchor or creating one.
    /// </summary>
    Task<Guid> HoleOderErzeugeSeedAnkerAsync(int firmaId, CancellationToken abbruch);
    Task<E2aLaufZeile> LiesLetztenLaufAsync(int firmaId, CancellationToken abbruch);
    Task<E2aLaufZeile> StarteLaufAsync(E2aLaufZeile lauf, CancellationToken abbruch);
    Task AktualisiereLaufAsync(E2aLaufZeile lauf, CancellationToken abbruch);
    /// <summary>
    /// Filters by both company and run ID, so each run has its own list of open documents.
    /// </summary>
    Task<IReadOnlyList<int>> LiesOffeneDokumentIdsAsync(int firmaId, int runId, CancellationToken abbruch);
    Task<E2aRohbeleg> LiesBelegAsync(int dokumentId, CancellationToken abbruch);
    /// <summary>
    /// Receives the positions JSON and the row version as they were, keyed by run and document ID.
    /// </summary>
    Task SichereAsync(int runId, int dokumentId, string positionenJsonVorher, string rowVerVorher, CancellationToken abbruch);
    Task<E2aSchreibErgebnis> SchreibePositionenAsync(E2aSchreibauftrag auftrag, CancellationToken abbruch);
    Task<IReadOnlyList<DokumentPositionSnapshot>> LiesPositionenAsync(int dokumentId, CancellationToken abbruch);
    Task ProtokolliereBelegAsync(E2aBelegProtokoll eintrag, CancellationToken abbruch);
}

public interface IE2aPositionIdBackfillService
{
    Task<E2aWartungsStand> PruefeAsync(int firmaId, CancellationToken abbruch = default);
    /// <summary>
    /// A single entry point both starts and continues a run, controlled by E2aLaufOptionen.
    /// </summary>
    Task<E2aLaufBericht> StarteOderSetzeFortAsync(int firmaId, E2aLaufOptionen optionen, CancellationToken abbruch = default);
}
