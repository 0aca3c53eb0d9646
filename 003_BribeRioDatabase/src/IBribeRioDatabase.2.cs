/*
 * Declares the single access point to company data. It holds the current company, its settings and
 * the user-company links as state, plus one get-only property per repository or service that
 * callers read and then query. The interface itself carries almost no logic: its only bodied
 * member, the KI-schema sync, completes with 0 without touching a database. A snapshot method
 * captures the context for PDF batches, and a sealed exception derived from
 * InvalidOperationException signals a company id or company user that does not match the
 * repository pinned by that snapshot.
 */
using Microsoft.Extensions.Configuration;
using BribeRio.Database.Analyse.Ki;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    public interface IBribeRioDatabase
    {
        #region Properties

        /// <summary>
        /// Settable from outside, unlike CurrentBenutzerFirma, so any holder of this interface can
        /// replace the current company model.
        /// </summary>
        Firma FirmenModel { get; set; }
        /// <summary>
        /// Get-only: callers can read the current user-company link but cannot assign it through
        /// this interface, and how it is determined is left to the implementation.
        /// </summary>
        BenutzerFirma CurrentBenutzerFirma { get; }
        /// <summary>
        /// ObservableCollection gives bound views change notifications on add and remove. Assigning
        /// a new collection through the setter replaces the instance, so handlers subscribed to the
        /// old collection's CollectionChanged get nothing from the new one.
        /// </summary>
        ObservableCollection<BenutzerFirma> BenutzerFirmaModelsAll { get; set; }

        Firma_EinstellungenModel EinstellungenModel { get; set; }

        #endregion

        #region Repository

        #region KommKnoten

        /// <summary>
        /// All repository and service properties from here on are get-only, so callers cannot swap
        /// a repository through this interface. Which instance is returned, and whether it is the
        /// same one on every read, is up to the implementation.
        /// </summary>
        public IKundenRepository Kunden { get; }
        public IProdukteRepository Produkte { get; }
        public IEbayAuthTokenRepository EbayAuthTokens { get; }
        public IEbayImportRepository EbayImport { get; }
        public IDokumenteRepository Dokumente { get; }
        public IStatistikPositionRepository StatistikPosition { get; }
        public IStatistikAuswertungRepository StatistikAuswertung { get; }
        /// <summary>
        /// Leaving out the public modifier changes nothing here, as with AnalyseKiSqlAbfragen and
        /// EmailKonten, because interface members are public by default.
        /// </summary>
        IAnalyseKiAbfrageRepository AnalyseKiAbfragen { get; }
        public IKundenKennzahlRepository KundenKennzahlen { get; }
        public IModulAnsichtenRepository ModulAnsichten { get; }
        IAnalyseKiSqlAbfrageRepository AnalyseKiSqlAbfragen { get; }
        /// <summary>
        /// Typed as a service interface rather than a repository, but reached the same way through
        /// a get-only property.
        /// </summary>
        public IStatistikBackfillService StatistikBackfill { get; }
        public IRechnungeingangsBuchRepository RechnungeingangsBuch { get; }
        public IDatevProfilRepository DatevProfil { get; }
        public IDatevExportJournalRepository DatevExportJournal { get; }
        public IOssAuditRepository OssAudit { get; }
        public IOssLedgerRepository OssLedger { get; }
        public IOssMeldungRepository OssMeldung { get; }
        public IOssKonfigurationRepository OssKonfiguration { get; }
        public IBelegKonditionenRepository BelegKonditionen { get; }
        public IZahlungsledgerRepository Zahlungsledger { get; }
        public IZahlungsledgerSchreiber ZahlungsledgerSchreiber { get; }
        public IAnlagenRepository Anlagen { get; }
        public IEuerFestschreibungRepository EuerFestschreibung { get; }
        public IAutomaNetRepository AutomaNet { get; }
        public ILagerRepository Lager { get; }
        public ILagerFotoRepository LagerFotos { get; }
        public ILagerReservierungRepository LagerReservierungen { get; }
        public IVerbrauchsRepository Verbrauch { get; }
        public IBewertungenRepository Bewertungen { get; }
        public IEinstellungenRepository Einstellungen { get; }
        public IFirmaRoleRepository Roles { get; }
        public IBenutzerFirmaRepository BenutzerFirma { get; }

        /// <summary>Zählt Zeilen in <c>benutzer_firma</c>, die auf <paramref name="userId"/> zeigen (für Benutzer-Dialog vor dem Löschen).</summary>
        public Task<List<BenutzerImpactCount>> GetBenutzerImpactCountsAsync(Guid userId);

        public IUserSessionsRepository UserSessions { get; }
        public IBackupPlanRepository BackupPlan { get; }
        public IBeispieldatenProtokollRepository BeispieldatenProtokoll { get; }

        public IFirmaRepository Firma { get; }
        public INummernkreiseRepository Nummernkreise { get; }
        public ITextBausteineRepository TextBausteine { get; }
        public IDokumentTextSnapshotRepository DokumentTextSnapshots { get; }
        public IKommentareRepository Kommentare { get; }
        public ILoggerRepository Logger { get; }
        public IEmailTemplateRepository EmailTemplates { get; }
        public IEmailSendLogRepository EmailSendLog { get; }
        public IEmailEmpfaengerStatusRepository EmailEmpfaengerStatus { get; }
        public IEmailDraftRepository EmailDrafts { get; }
        public IEmailReceivedRepository EmailReceived { get; }
        public IEmailGroupRepository EmailGroups { get; }
        public IEmailFolderColorRepository EmailFolderColors { get; }
        public IEmailSyncStateRepository EmailSyncState { get; }
        public IEmailSyncLockRepository EmailSyncLock { get; }
        IEmailKontenRepository EmailKonten { get; }
        public IArchiveNotesRepository ArchiveNotes { get; }
        public IArchiveFolderRepository ArchiveFolders { get; }
        public IArchiveDocumentRepository ArchiveDocuments { get; }
        public IProduktBilderRepositry ProduktBilder { get; }
        public IArtikelKategorienRepository ArtikelKategorien { get; }
        public IDokumentLinksRepository DokumentLinks { get; }
        public IEmailObjektLinkRepository EmailObjektLinks { get; }
        public IHrRepository Hr { get; }
        public IKalenderRepository Kalender { get; }
        public IVersandRepository Versand { get; }
        public IMaschinenverwaltungRepository Maschinenverwaltung { get; }

        /// <summary>Einheitliche PDF-Anhänge an Belege / Formulare (siehe SqlRepository.IBelegAnhangRepository).</summary>
        public IBelegAnhangRepository BelegAnhaenge { get; }

        public IArbeitsberichtRepository Arbeitsberichte { get; }

        /// <summary>Externer Eingang: Sammelstelle + Datensatz + Partner-Pre-Order.</summary>
        public SharedModels.Eingang.IEingangRepository Eingang { get; }

        /// <summary>Reklamationen-Modul: Vorgang (Reklamation).</summary>
        public SharedModels.Reklamationen.IFallRepository Fall { get; }

        /// <summary>Beleg-Zustands-Tabelle.</summary>
        public SharedModels.IBelegZustandRepository BelegZustand { get; }

        public IAuftragsabschlussRepository Auftragsabschluss { get; }

        public ILieferantenRepository Lieferanten { get; }

        public IEinkaufBestellungRepository EinkaufBestellungen { get; }

        public IDokumentAutomatisierungRepository DokumentAutomatisierungen { get; }

        public IMahnwesenRepository Mahnwesen { get; }

        public IUStVARepository UStVA { get; }

        public IBankabstimmungRepository Bankabstimmung { get; }

        public IPartnerVerknuepfungRepository PartnerVerknuepfungRepo { get; }

        public IPartnerFreigabeRepository PartnerFreigabeRepo { get; }

        public IPartnerAuditLogRepository PartnerAuditLogRepo { get; }

        public IBankdatenQrRepository BankdatenQr { get; }

        public IPaypalKontenRepository PaypalKonten { get; }

        public IPaypalInvoiceLinksRepository PaypalInvoiceLinks { get; }

        public IFirmaBankverbindungRepository FirmaBankverbindungen { get; }

        /// <summary>
        /// Written namespace-qualified, so the name resolves to the interface in
        /// BribeRio.Database.SqlRepository no matter what other imported namespaces contain.
        /// </summary>
        public Database.SqlRepository.ILvRepository Lv { get; }

        public IMitarbeiterAuswertungRepository MitarbeiterAuswertung { get; }

        public IWerkstattRepository Werkstatt { get; }

        public IKontierungRepository Kontierung { get; }

        public IModuleFieldSettingsRepository ModuleFieldSettings { get; }

        /// <summary>
        /// Every member added to this interface without a default body must be implemented by each
        /// implementing class before it compiles again. The KI-schema sync below avoids this by
        /// supplying a body that yields 0.
        /// </summary>
        public IModuleRecordCustomValuesRepository ModuleRecordCustomValues { get; }

        #endregion

        #endregion

        /// <summary>
        /// Snapshot für PDF-Batch; Repositories bleiben an diese Mandanten-Id gebunden (siehe <see cref="PdfBatchRepositoryTenantMismatchException"/>).
        /// </summary>
        PdfBatchDatabaseContextSnapshot CapturePdfBatchDatabaseSnapshot();

        /// <summary>
        /// Synchronisiert das KI-Schema gegen die konfigurierte DB.
        /// Die Standard-Implementierung tut nichts und liefert 0.
        /// </summary>
        public Task<int> SynchronisiereKiSchemaAsync(CancellationToken ct = default)
        {
            // Default-Implementierung: no-op.
            return Task.FromResult(0);
        }
    }

    /// <summary>
    /// Wird geworfen, wenn <c>firma_id</c> oder ein Firma-Benutzer nicht zu dem gepinnten Repository
    /// aus der PDF-Batch-Erzeugung passen.
    /// </summary>
    public sealed class PdfBatchRepositoryTenantMismatchException : InvalidOperationException
    {
        /// <summary>
        /// Takes no arguments, so the message is always the same fixed text and carries neither
        /// company id nor user. Callers recognise the case only by type, and a catch for
        /// InvalidOperationException also catches it.
        /// </summary>
        public PdfBatchRepositoryTenantMismatchException()
            : base("Firma oder Benutzer stimmen nicht mit dem gepinnten PDF-Batch-Repository überein.")
        {
        }
    }
}
