/*
 * Gathers the current company context and the data repositories of the database layer into one
 * contract that callers use instead of constructing repositories themselves. Implementers must
 * supply the company and settings state and the repositories that are declared without a body.
 * Members declared with a body already have a default. Repository defaults return a shared
 * not-available singleton, or null for the POP3 fetch, so an implementer may leave them out. The
 * KI schema sync defaults to a completed task that reports zero migration steps without touching
 * the database. The PDF batch snapshot captures the current company and user so that batch work
 * can be pinned to them.
 */
using BribeRio.SharedModels;
using BribeRio.Database;
using BribeRio.SharedModels.Eingang;
using BribeRio.SharedModels.Reklamationen;
using BribeRio.Database.SqlRepository;
using BribeRio.Database.Analyse.Ki;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    /// <summary>
    /// Members with a body here are default interface implementations. They can be reached only
    /// through a reference typed as this interface, not through the implementing class. If the
    /// class declares its own public member with the same name, that member implements the contract
    /// and replaces the default.
    /// </summary>
    public interface IBribeRioDatabase
    {
        // Firma
        Firma FirmenModel { get; set; }
        /// <summary>
        /// Unlike the settable models next to it, this is get-only, so callers cannot replace the
        /// current user-company link through this contract; only the implementer decides its value.
        /// </summary>
        BenutzerFirma CurrentBenutzerFirma { get; }
        /// <summary>
        /// The whole collection is settable. Anything bound to the previous ObservableCollection
        /// instance only receives change notifications from that instance, so assigning a new
        /// collection, rather than changing the contents of the old one, leaves such bindings
        /// showing stale data.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<BenutzerFirma> BenutzerFirmaModelsAll { get; set; }
        Firma_EinstellungenModel EinstellungenModel { get; set; }
        // Repository-Zugriffe
        IKundenRepository Kunden { get; }
        /// <summary>
        /// Properties without a body, like this one, have no fallback in the interface, so any
        /// implementing class must return a repository for each of them.
        /// </summary>
        IProdukteRepository Produkte { get; }
        IEbayAuthTokenRepository EbayAuthTokens { get; }
        IEbayImportRepository EbayImport { get; }
        IDokumenteRepository Dokumente { get; }
        IStatistikPositionRepository StatistikPosition { get; }
        IStatistikAuswertungRepository StatistikAuswertung { get; }
        IAnalyseKiAbfrageRepository AnalyseKiAbfragen { get; }
        /// <summary>
        /// Idempotente Synchronisation des versionierten KI-Schemas in die verbundene PostgreSQL-Datenbank.
        /// </summary>
        /// <param name="ct">Abbruchsignal für die Operation.</param>
        /// <returns>Die Anzahl tatsächlich ausgeführter Migrationsschritte.</returns>
        public Task<Int32> SynchronisiereKiSchemaAsync(CancellationToken ct = default) => Task.FromResult(0);
        BribeRio.Database.Analyse.Ki.IKundenKennzahlRepository KundenKennzahlen { get; }
        BribeRio.Database.Analyse.Ki.IModulAnsichtenRepository ModulAnsichten { get; }
        IAnalyseKiSqlAbfrageRepository AnalyseKiSqlAbfragen { get; }
        IStatistikBackfillService StatistikBackfill { get; }
        IRechnungeingangsBuchRepository RechnungeingangsBuch { get; }
        IDatevProfilRepository DatevProfil { get; }
        IDatevExportJournalRepository DatevExportJournal { get; }
        IDatevUebertragungRepository DatevUebertragung { get; }
        IMahnVorbereitungRepository MahnVorbereitungen { get; }
        IBankAutopilotAblageRepository BankAutopilotAblage { get; }
        IOssAuditRepository OssAudit { get; }
        IOssLedgerRepository OssLedger { get; }
        IOssMeldungRepository OssMeldung { get; }
        IOssKonfigurationRepository OssKonfiguration { get; }
        IBelegKonditionenRepository BelegKonditionen { get; }
        // Optional: Forderungsanalyse-Repository
        IForderungsanalyseRepository Forderungsanalyse => ForderungsanalyseNichtVerfuegbar.Instanz;
        IZahlungsledgerRepository Zahlungsledger { get; }
        IZahlungsledgerSchreiber ZahlungsledgerSchreiber { get; }
        IAnlagenRepository Anlagen { get; }
        IEuerFestschreibungRepository EuerFestschreibung { get; }
        IAutomaNetRepository AutomaNet { get; }
        ILagerRepository Lager { get; }
        ILagerFotoRepository LagerFotos { get; }
        ILagerReservierungRepository LagerReservierungen { get; }
        IAbteilungenRepository Abteilungen { get; }
        IBewertungenRepository Bewertungen { get; }
        IEinstellungenRepository Einstellungen { get; }
        IFirmaRoleRepository Roles { get; }
        IBenutzerFirmaRepository BenutzerFirma { get; }
        /// <summary>
        /// Lädt für einen Benutzer die Anzahl der von ihm abhängig referenzierenden Datensätze je Tabelle.
        /// </summary>
        /// <param name="userId">Zu prüfender Benutzer.</param>
        /// <returns>Liste der nicht-null Anzahlen referenzierender Datensätze je Tabelle.</returns>
        Task<List<BenutzerImpactCount>> GetBenutzerImpactCountsAsync(Guid userId);
        IUserSessionsRepository UserSessions { get; }
        IBackupPlanRepository BackupPlan { get; }
        IBeispieldatenProtokollRepository BeispieldatenProtokoll { get; }
        IFirmaRepository Firma { get; }
        INummernkreiseRepository Nummernkreise { get; }
        ITextBausteineRepository TextBausteine { get; }
        IDokumentTextSnapshotRepository DokumentTextSnapshots { get; }
        IKommentareRepository Kommentare { get; }
        ILoggerRepository Logger { get; }
        IEmailTemplateRepository EmailTemplates { get; }
        IEmailSendLogRepository EmailSendLog { get; }
        IEmailEmpfaengerStatusRepository EmailEmpfaengerStatus { get; }
        IEmailDraftRepository EmailDrafts { get; }
        IEmailReceivedRepository EmailReceived { get; }
        IEmailGroupRepository EmailGroups { get; }
        IEmailFolderColorRepository EmailFolderColors { get; }
        IEmailSyncStateRepository EmailSyncState { get; }
        IEmailSyncLockRepository EmailSyncLock { get; }
        IEmailKontenRepository EmailKonten { get; }
        IArchiveNotesRepository ArchiveNotes { get; }
        IArchiveFolderRepository ArchiveFolders { get; }
        IArchiveDocumentRepository ArchiveDocuments { get; }
        IProduktBilderRepositry ProduktBilder { get; }
        IArtikelKategorienRepository ArtikelKategorien { get; }
        IDokumentLinksRepository DokumentLinks { get; }
        IEmailObjektLinkRepository EmailObjektLinks { get; }
        IHrRepository Hr { get; }
        IKalenderRepository Kalender { get; }
        IVersandRepository Versand { get; }
        IMaschinenverwaltungRepository Maschinenverwaltung { get; }
        IBelegAnhangRepository BelegAnhaenge { get; }
        IArbeitsberichtRepository Arbeitsberichte { get; }
        // Eingangs-Repository (zwingend: keine Standard-Implementierung mehr)
        BribeRio.SharedModels.Eingang.IEingangRepository Eingang { get; }
        // Fall-Repository
        BribeRio.SharedModels.Reklamationen.IFallRepository Fall { get; }
        // Beleg-Status-Repository (zwingend: keine Standard-Implementierung mehr)
        BribeRio.SharedModels.IBelegZustandRepository BelegZustand { get; }
        IAuftragsabschlussRepository Auftragsabschluss { get; }
        ILieferantenRepository Lieferanten { get; } // Lieferanten-Repository
        IEinkaufBestellungRepository EinkaufBestellungen { get; } // EK-Bestellungen (Kopf + Position)
        IDokumentAutomatisierungRepository DokumentAutomatisierungen { get; }
        IMahnwesenRepository Mahnwesen { get; }
        IUStVARepository UStVA { get; }
        IEuerFormularRepository EuerFormular { get; }
        IUStJahrFormularRepository UStJahrFormular { get; }
        IDfvFormularRepository DfvFormular { get; }
        IBankabstimmungRepository Bankabstimmung { get; }
        IBankdatenQrRepository BankdatenQr { get; }
        IPaypalKontenRepository PaypalKonten { get; }
        IPaypalInvoiceLinksRepository PaypalInvoiceLinks { get; }
        IFirmaBankverbindungRepository FirmaBankverbindungen { get; }
        BribeRio.Database.SqlRepository.ILvRepository Lv { get; }
        IMitarbeiterAuswertungRepository MitarbeiterAuswertung { get; }
        IWerkstattRepository Werkstatt { get; }
        IKontierungRepository Kontierung { get; }
        IModuleFieldSettingsRepository ModuleFieldSettings { get; }
        IModuleRecordCustomValuesRepository ModuleRecordCustomValues { get; }

        /// <summary>
        /// Erfasst Firma/User für Batch-Pin (Server SqlSync / Client API-URL).
        /// </summary>
        PdfBatchDatabaseContextSnapshot CapturePdfBatchDatabaseSnapshot();

        /// <summary>
        /// The default is a shared not-available singleton rather than null, so callers can use the
        /// property without a null check; what its members do when called is decided by that
        /// singleton's type.
        /// </summary>
        IEbayZentraleRepository EbayZentrale => EbayZentraleNichtVerfuegbar.Instanz;

        /// <summary>
        /// Uses the same fallback pattern as the eBay central repository above: unless the
        /// implementer overrides it, all callers share one not-available instance.
        /// </summary>
        IEbayListingRepository EbayListing => EbayListingNichtVerfuegbar.Instanz;

        // Belegpositions-Zuordnung zu Produktlisten; standardmäßig nicht verfügbar.
        BribeRio.Database.SqlRepository.IBelegGestaltungRepository BelegGestaltung => BelegGestaltungNichtVerfuegbar.Instanz;

        // Massen-E-Mail-Versand
        BribeRio.Database.SqlRepository.IEmailMassenversandRepository EmailMassenversand =>
            EmailMassenversandNichtVerfuegbar.Instanz;

        // Hierarchische Produktliste (Element ph).
        BribeRio.Database.SqlRepository.IProduktlistenRepository Produktlisten =>
            ProduktlistenNichtVerfuegbar.Instanz;

        /// <summary>
        /// The change-log repository is optional in the same way; an implementer without change
        /// logging can omit it and callers still receive a non-null object.
        /// </summary>
        BribeRio.Database.SqlRepository.IAenderungsprotokollRepository Aenderungsprotokoll =>
            AenderungsprotokollNichtVerfuegbar.Instanz;

        // Vertrags-Repository
        BribeRio.Database.SqlRepository.IVertraegeRepository Vertraege =>
            VertraegeNichtVerfuegbar.Instanz;

        // Gutschrift-Bezug-Repository
        BribeRio.Database.SqlRepository.IGutschriftBezugRepository GutschriftBezuege =>
            GutschriftBezugNichtVerfuegbar.Instanz;

        /// <summary>
        /// Follows the same fallback pattern, but the contract and its not-available instance come
        /// from the shared models payment-method namespace instead of the SqlRepository namespace.
        /// </summary>
        BribeRio.SharedModels.Zahlungsarten.IZahlungsartenQuelle Zahlungsarten => BribeRio.SharedModels.Zahlungsarten.ZahlungsartenNichtVerfuegbar.Instanz;

        // Belegantrag
        BribeRio.Database.SqlRepository.IBelegAnforderungRepository BelegAnforderungen =>
            BelegAnforderungNichtVerfuegbar.Instanz;

        // KommentarErwaehnungen
        BribeRio.Database.SqlRepository.IKommentarErwaehnungenRepository KommentarErwaehnungen =>
            KommentarErwaehnungenNichtVerfuegbar.Instanz;

        // Interner Team-Chat
        BribeRio.Database.SqlRepository.IChatRepository TeamChat =>
            ChatNichtVerfuegbar.Instanz;

        // Modul-SQL-Bestueckung
        BribeRio.Database.SqlRepository.ISchnittstelleRepository Schnittstelle =>
            SchnittstelleNichtVerfuegbar.Instanz;

        /// <summary>
        /// The chart-of-accounts repository is optional and falls back to its own shared
        /// not-available instance unless the implementer overrides it.
        /// </summary>
        BribeRio.Database.SqlRepository.IKontenplanRepository Kontenplan =>
            KontenplanNichtVerfuegbar.Instanz;

        /// <summary>
        /// Both the contract and the fallback live in the separate Steuerberater namespace, so they
        /// are spelled out in full here.
        /// </summary>
        BribeRio.Database.Steuerberater.ISteuerberaterRepository Steuerberater =>
            BribeRio.Database.Steuerberater.SteuerberaterNichtVerfuegbar.Instanz;
        /// <summary>
        /// This is the only repository property whose default is null rather than a not-available
        /// instance. Callers must handle null, which here means the implementer offers no POP3
        /// fetching.
        /// </summary>
        IEmailPop3AbholungRepository? EmailPop3Abholung => null;

        /// <summary>
        /// The explicit public modifier changes nothing, because interface members are public by
        /// default. This property and the three partner repositories below have no body, so any
        /// implementing class must supply all four.
        /// </summary>
        public IVerbrauchsRepository Verbrauch { get; }

        public IPartnerVerknuepfungRepository PartnerVerknuepfungRepo { get; }

        public IPartnerFreigabeRepository PartnerFreigabeRepo { get; }

        public IPartnerAuditLogRepository PartnerAuditLogRepo { get; }
    }
}
