/*
 * Implements the SQL Server backend of the app's database facade. The constructor hardens two
 * connection strings, one on master for server-level work and one on the app database, and wires
 * the repositories. Most repositories get a factory that opens a new SqlConnection from the
 * current database string and a lambda that calls GetFirmaIdOrThrow, and many also get one that
 * reads the signed-in user's id; all of these run at each call, not at construction. InitAsync
 * creates the database if needed, adds late tables, runs the migration runner with
 * EnsureSchemaAsync and picks a default firm. SignInLocalAsync runs InitAsync again, resolves the
 * user's Firmen_Benutzer row, and loads the firm, the membership and the member list. The firm and
 * membership are shared state under one lock, read together by GetFirmaIdOrThrow and
 * CapturePdfBatchDatabaseSnapshot, so firm-scoped repository calls only work once a firm is
 * loaded.
 */
using Microsoft.Data.SqlClient;
using BribeRio.Database.Analyse.Ki;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Eingang;
using BribeRio.SharedModels.Reklamationen;
using BribeRio.SharedModels.Zahlungsarten;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;

namespace BribeRio.Database
{
    /// <summary>
    /// Holds the current firm and membership for the whole app and hands every repository the same
    /// connection-string field, and most of them the same context lambdas. Switching the connection
    /// string or signing in another user therefore changes what those repositories see on their
    /// next call. PropertyChanged is raised from the Client setter and at the end of
    /// SignInLocalAsync. The locked setters, InitAsync and SignOutAsync change state without
    /// raising it.
    /// </summary>
    public class DatabaseSqlServer : IBribeRioDatabase, INotifyPropertyChanged
    {
        /// <summary>
        /// Gemeinsamer Schutz für die privaten SQL-Server-/Firmen-Snapshots.
        /// Diese Werte dürfen vom PDF-Batch nicht ohne Lock gelesen werden.
        /// </summary>
        private readonly object _pdfBatchSnapshotSync = new();

        /// <summary>
        /// Backing fields for FirmenModel and CurrentBenutzerFirma. Inside this class, InitAsync,
        /// CapturePdfBatchDatabaseSnapshot and GetFirmaIdOrThrow read them directly only while
        /// _pdfBatchSnapshotSync is held, so each of those methods sees one consistent pair.
        /// </summary>
        private Firma? _firmenModel;
        private BenutzerFirma? _currentBenutzerFirma;

        /// <summary>
        /// Target schema version handed to SqlMigrationRunner.RunAsync in InitAsync; what the
        /// runner does when the stored version differs is decided inside the runner.
        /// </summary>
        public const int AppSchemaVersion = 4;

        /// <summary>
        /// Unlike the get-only repository properties, this one has a private setter. It is assigned
        /// once in the parameterized constructor and stays null after the parameterless one.
        /// </summary>
        public SqlShopBestandAbgleichRepository ShopBestandAbgleich { get; private set; }

        public Firma? FirmenModel
        {
            // The lock makes the reference swap atomic relative to the snapshot and the firm-id
            // check. It does not guard the fields of the Firma object itself, so changes to a
            // returned instance happen outside the lock.
            get { lock (_pdfBatchSnapshotSync) return _firmenModel; }
            set { lock (_pdfBatchSnapshotSync) _firmenModel = value; }
        }
        public BenutzerFirma? CurrentBenutzerFirma
        {
            // Same locking as FirmenModel. A compound use such as FirmenModel ??= value takes the
            // lock twice, once to read and once to write, so another thread can set the value in
            // between.
            get { lock (_pdfBatchSnapshotSync) return _currentBenutzerFirma; }
            set { lock (_pdfBatchSnapshotSync) _currentBenutzerFirma = value; }
        }

        /// <summary>
        /// SignInLocalAsync and SignOutAsync replace this collection with a new instance rather
        /// than clearing it, so anything still holding the old instance keeps its old items. Only
        /// SignInLocalAsync raises PropertyChanged for it.
        /// </summary>
        public ObservableCollection<BenutzerFirma> BenutzerFirmaModelsAll { get; set; } = new ObservableCollection<BenutzerFirma>();

        /// <summary>
        /// Until real settings are assigned, this default instance carries AppConfig.IstPlatzhalter
        /// = true. The nested initializer without new sets the flag on the AppConfig object the
        /// model already holds; it does not create a new AppConfig.
        /// </summary>
        public Firma_EinstellungenModel EinstellungenModel { get; set; } = new Firma_EinstellungenModel
        {
            AppConfig = { IstPlatzhalter = true }
        };

        /// <summary>
        /// A call with no arguments binds to this overload rather than to the constructor whose
        /// parameters all have defaults, because C# prefers the candidate that needs no default
        /// filled in. It leaves both connection strings empty and every get-only repository
        /// property null. UseConnectionStrings can set the strings afterwards but does not create
        /// repositories.
        /// </summary>
        public DatabaseSqlServer() { }

        /// <summary>
        /// Setzt die SQL-Server-Verbindungsdaten.
        /// </summary>
        public void UseConnectionStrings(string serverCs, string dbCs)
        {
            // Dieselbe zentrale Absicherung auch bei übergebenen Strings.
            var hardenedServerCs = SqlConnectionResiliency.Harden(serverCs
                ?? throw new ArgumentNullException(nameof(serverCs)), keepWarm: false);
            // The master-side string is hardened with keepWarm false and the database string with
            // keepWarm true, as in the constructor. Both null checks and both Harden calls run
            // before either field is written, so a null argument or a failing Harden leaves the
            // previous strings untouched.
            var hardenedDbCs = SqlConnectionResiliency.Harden(dbCs
                ?? throw new ArgumentNullException(nameof(dbCs)), keepWarm: true);
            // Both fields are written under the snapshot lock, so CapturePdfBatchDatabaseSnapshot
            // never pairs a new string with an old one. Repository factories read
            // _dbConnectionString at each call, so repositories made by the constructor use the
            // new database from their next connection on.
            lock (_pdfBatchSnapshotSync)
            {
                _serverConnectionString = hardenedServerCs;
                _dbConnectionString = hardenedDbCs;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Raised synchronously on the calling thread with the given property name; with no
            // subscribers nothing happens.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each connection factory lambda in the constructor reads these fields when it creates a
        /// connection; the value is not copied at construction. As public fields they can also be
        /// assigned directly, in which case neither Harden nor the lock in UseConnectionStrings
        /// applies.
        /// </summary>
        public string _serverConnectionString = string.Empty;
        public string _dbConnectionString = string.Empty;

        // Repositories
        private Supabase.Client? client;
        /// <summary>
        /// Only the setter raises PropertyChanged here, always with the name Client; nothing else
        /// in this class reads or writes the backing field.
        /// </summary>
        public Supabase.Client? Client
        {
            get => client;
            set
            {
                client = value;
                OnPropertyChanged(nameof(Client));
            }
        }
        /// <summary>
        /// Repository properties like this one are get-only and are assigned only in the
        /// parameterized constructor; after the parameterless constructor they stay null.
        /// </summary>
        public IKundenRepository Kunden { get; }
        public IProdukteRepository Produkte { get; }
        public IEbayAuthTokenRepository EbayAuthTokens { get; }
        public IEbayImportRepository EbayImport { get; }
        public IDokumenteRepository Dokumente { get; }
        public SqlRepository.IStatistikPositionRepository StatistikPosition { get; }
        public SqlRepository.IStatistikAuswertungRepository StatistikAuswertung { get; }
        public SqlRepository.IAnalyseKiAbfrageRepository AnalyseKiAbfragen { get; }
        public IKundenKennzahlRepository KundenKennzahlen { get; }
        public IModulAnsichtenRepository ModulAnsichten { get; }
        public SqlRepository.IAnalyseKiSqlAbfrageRepository AnalyseKiSqlAbfragen { get; }
        /// <summary>
        /// Synchronisiert das KI-SQL-Schema.
        /// </summary>
        public Task<int> SynchronisiereKiSchemaAsync(CancellationToken ct = default)
        {
            // Hands the schema generator a factory rather than an open connection, so the
            // generator decides how many connections to open and when. This factory uses the
            // pooled database string, unlike the AnalyseKiSqlAbfragen repository, which turns
            // pooling off. The returned int comes straight from the generator.
            return KiSqlSchemaGenerator.SynchronisiereAsync(
                () => new SqlConnection(_dbConnectionString), ct);
        }
        /// <summary>
        /// Built in the constructor from a connection factory plus the StatistikPosition
        /// repository, so it depends on StatistikPosition being assigned first.
        /// </summary>
        public SqlRepository.IStatistikBackfillService StatistikBackfill { get; }
        public IRechnungeingangsBuchRepository RechnungeingangsBuch { get; }
        public ILagerRepository Lager { get; }
        public ILagerFotoRepository LagerFotos { get; }
        public ILagerReservierungRepository LagerReservierungen { get; }
        public IVerbrauchsRepository Verbrauch { get; }
        public IPartnerVerknuepfungRepository PartnerVerknuepfungRepo { get; }
        public IPartnerFreigabeRepository PartnerFreigabeRepo { get; }
        public IPartnerAuditLogRepository PartnerAuditLogRepo { get; }

        public IAbteilungenRepository Abteilungen { get; }
        public IBewertungenRepository Bewertungen { get; }
        public IEinstellungenRepository Einstellungen { get; }
        public IBenutzerFirmaRepository BenutzerFirma { get; }
        /// <summary>Liefert die Anzahl der Vorgänge des Benutzers je Modul.</summary>
        public async Task<List<BenutzerImpactCount>> GetBenutzerImpactCountsAsync(Guid userId)
        {
            // A new service is built for each call with the current connection factory and a
            // lambda that calls GetFirmaIdOrThrow. The firm check therefore happens when the
            // service asks for the id, not here. The third argument is passed as null.
            var zaehler = new BenutzerImpactService(() => new SqlConnection(_dbConnectionString), () => GetFirmaIdOrThrow(), null);
            // The list is whatever GetCountsAsync returns for the given user id; nothing is
            // filtered or cached here.
            return await zaehler.GetCountsAsync(userId);
        }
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
        public IEmailPop3AbholungRepository EmailPop3Abholung { get; }
        public IEmailKontenRepository EmailKonten { get; }
        public IArchiveNotesRepository ArchiveNotes { get; }
        public IArchiveFolderRepository ArchiveFolders { get; }
        public IArchiveDocumentRepository ArchiveDocuments { get; }
        public IFirmaRoleRepository Roles { get; }
        public IProduktBilderRepositry ProduktBilder { get; }
        public IArtikelKategorienRepository ArtikelKategorien { get; }
        public IDokumentLinksRepository DokumentLinks { get; }
        public IEmailObjektLinkRepository EmailObjektLinks { get; }
        public IHrRepository Hr { get; }
        public IKalenderRepository Kalender { get; }
        public IVersandRepository Versand { get; }

        public IMaschinenverwaltungRepository Maschinenverwaltung { get; }
        public SqlRepository.IBelegAnhangRepository BelegAnhaenge { get; }
        public IArbeitsberichtRepository Arbeitsberichte { get; }
        public IEingangRepository Eingang { get; }
        public IFallRepository Fall { get; }
        public IBelegZustandRepository BelegZustand { get; }
        public SqlRepository.IDatevProfilRepository DatevProfil { get; }
        public SqlRepository.IDatevExportJournalRepository DatevExportJournal { get; }
        public SqlRepository.IDatevUebertragungRepository DatevUebertragung { get; }
        public SqlRepository.IMahnVorbereitungRepository MahnVorbereitungen { get; }
        public SqlRepository.IForderungsanalyseRepository Forderungsanalyse { get; }
        public IEbayZentraleRepository EbayZentrale { get; }
        public IEbayListingRepository EbayListing { get; }
        public SqlRepository.IBelegGestaltungRepository BelegGestaltung { get; }
        public SqlRepository.IEmailMassenversandRepository EmailMassenversand { get; }
        public SqlRepository.IProduktlistenRepository Produktlisten { get; }
        public SqlRepository.IAenderungsprotokollRepository Aenderungsprotokoll { get; }
        public SqlRepository.IVertraegeRepository Vertraege { get; }
        public SqlRepository.IGutschriftBezugRepository GutschriftBezuege { get; }
        public IZahlungsartenQuelle Zahlungsarten { get; }
        public SqlRepository.IBelegAnforderungRepository BelegAnforderungen { get; }
        public SqlRepository.IKommentarErwaehnungenRepository KommentarErwaehnungen { get; }
        public SqlRepository.IChatRepository TeamChat { get; }
        public SqlRepository.ISchnittstelleRepository Schnittstelle { get; }
        public SqlRepository.IKontenplanRepository Kontenplan { get; }
        public IBankAutopilotAblageRepository BankAutopilotAblage { get; }
        public SqlRepository.IOssAuditRepository OssAudit { get; }
        public SqlRepository.IOssLedgerRepository OssLedger { get; }
        public SqlRepository.IOssMeldungRepository OssMeldung { get; }
        public SqlRepository.IOssKonfigurationRepository OssKonfiguration { get; }
        public SqlRepository.IBelegKonditionenRepository BelegKonditionen { get; }
        public SqlRepository.IZahlungsledgerRepository Zahlungsledger { get; }
        public SqlRepository.IZahlungsledgerSchreiber ZahlungsledgerSchreiber { get; }
        public SqlRepository.IAnlagenRepository Anlagen { get; }
        public SqlRepository.IEuerFestschreibungRepository EuerFestschreibung { get; }
        public SqlRepository.IAutomaNetRepository AutomaNet { get; }
        public IAuftragsabschlussRepository Auftragsabschluss { get; }
        public IWerkstattRepository Werkstatt { get; }
        public ILieferantenRepository Lieferanten { get; }
        public IEinkaufBestellungRepository EinkaufBestellungen { get; }
        public IMahnwesenRepository Mahnwesen { get; }
        public IKontierungRepository Kontierung { get; }
        /// <summary>Gespeicherte UStVA-Perioden der Firma in SQL Server.</summary>
        public IUStVARepository UStVA { get; }
        /// <summary>Gespeicherte EÜR-Zeilen der Firma in SQL Server.</summary>
        public IEuerFormularRepository EuerFormular { get; }
        /// <summary>Gespeicherte USt-Jahreswerte der Firma in SQL Server.</summary>
        public IUStJahrFormularRepository UStJahrFormular { get; }
        /// <summary>Gespeicherte Formularwerte der Firma in SQL Server.</summary>
        public IDfvFormularRepository DfvFormular { get; }
        public IBankabstimmungRepository Bankabstimmung { get; }
        public IBankdatenQrRepository BankdatenQr { get; }
        public IPaypalKontenRepository PaypalKonten { get; }
        public IDokumentAutomatisierungRepository DokumentAutomatisierungen { get; }
        public IPaypalInvoiceLinksRepository PaypalInvoiceLinks { get; }
        public IFirmaBankverbindungRepository FirmaBankverbindungen { get; }
        public SqlRepository.ILvRepository Lv { get; }
        public IMitarbeiterAuswertungRepository MitarbeiterAuswertung { get; }
        public IModuleFieldSettingsRepository ModuleFieldSettings { get; }
        public IModuleRecordCustomValuesRepository ModuleRecordCustomValues { get; }
        /// <summary>
        /// Builds both connection strings with Windows authentication and TrustServerCertificate,
        /// then wires the repositories. With the defaults, the server string is
        /// Server=.\SQLEXPRESS01;Database=master;... and the database string differs only in
        /// Database=BribeRio; each is then passed through Harden. The master string serves where
        /// the target database may not exist yet or must be altered, in EnsureDatabaseExistsAsync
        /// and EnsureServiceBrokerEnabledAsync.
        /// </summary>
        public DatabaseSqlServer(string sqlServerNameOrInstance = @".\SQLEXPRESS01", string databaseName = "BribeRio")
        {
            // Verbindungszeichenfolgen zentral über SqlConnectionResiliency absichern.
            _serverConnectionString = SqlConnectionResiliency.Harden(
                $"Server={sqlServerNameOrInstance};Database=master;Trusted_Connection=True;TrustServerCertificate=True;",
                keepWarm: false);
            // keepWarm true is requested only for the app database string, which the repositories
            // use; the master string stays with keepWarm false.
            _dbConnectionString = SqlConnectionResiliency.Harden($"Server={sqlServerNameOrInstance};Database={databaseName};Trusted_Connection=True;TrustServerCertificate=True;",
                keepWarm: true);

            // Created before the repositories because Dokumente and RechnungeingangsBuch receive
            // this same instance. The ZahlungsledgerSchreiber property exposes it too, so all
            // three share one writer.
            var zahlungsledgerSchreiber = new SqlZahlungsledgerSchreiber(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            ZahlungsledgerSchreiber = zahlungsledgerSchreiber;

            // Repositories (SQL Server)
            Kunden = new SqlKundenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
            () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            // Typical wiring: a factory that opens a new SqlConnection per use, a firm-id lambda
            // that throws through GetFirmaIdOrThrow until a firm is loaded, and a user-id lambda
            // that falls back to Guid.Empty when nobody is signed in. None of the lambdas runs
            // here, so construction works before InitAsync or sign-in.
            Produkte = new SqlProdukteRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            EbayAuthTokens = new SqlEbayAuthTokenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            EbayImport = new SqlEbayImportRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            // Takes the shared ledger writer as a fourth argument, the same instance that
            // RechnungeingangsBuch and the ZahlungsledgerSchreiber property get.
            Dokumente = new SqlDokumenteRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty,
                zahlungsledgerSchreiber);

            // The two statistics repositories get only a connection factory and no firm or user
            // lambda from this class. So do AnalyseKiAbfragen, KundenKennzahlen, Schnittstelle and
            // ArchiveNotes.
            StatistikPosition = new SqlStatistikPositionRepository(
                () => new SqlConnection(_dbConnectionString));
            StatistikAuswertung = new SqlStatistikAuswertungRepository(
                () => new SqlConnection(_dbConnectionString));
            // Each call copies the current database string into a builder with Pooling off. Every
            // connection of this repository is therefore a new physical connection that really
            // closes when disposed, while the other repositories share the pool.
            AnalyseKiSqlAbfragen = new SqlAnalyseKiSqlAbfrageRepository(
                () => new SqlConnection(new SqlConnectionStringBuilder(_dbConnectionString)
                {
                    // KI-SQL-Abfragen nutzen eine eigene, nicht gepoolte Verbindung.
                    Pooling = false,
                }.ConnectionString));
            AnalyseKiAbfragen = new SqlAnalyseKiAbfrageRepository(
                () => new SqlConnection(_dbConnectionString));
            KundenKennzahlen = new SqlKundenKennzahlRepository(
                () => new SqlConnection(_dbConnectionString));
            ModulAnsichten = new SqlModulAnsichtenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            // Receives the StatistikPosition instance assigned above; moving this line before that
            // assignment would pass null.
            StatistikBackfill = new StatistikBackfillService(
                () => new SqlConnection(_dbConnectionString),
                StatistikPosition);
            // Shares the ledger writer with Dokumente, so both write through one
            // SqlZahlungsledgerSchreiber.
            RechnungeingangsBuch = new SqlRechnungeingangsBuchRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty,
                zahlungsledgerSchreiber);

            Lager = new SqlLagerRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            LagerFotos = new SqlLagerFotoRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            LagerReservierungen = new SqlLagerReservierungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);

            Abteilungen = new SqlAbteilungenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Bewertungen = new SqlBewertungenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Einstellungen = new SqlEinstellungenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            // Gets the usual three arguments. SignInLocalAsync reads and writes Firmen_Benutzer
            // with its own SQL on one connection rather than through this repository.
            BenutzerFirma = new SqlBenutzerFirmaRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            // The session, backup-plan and sample-data-log repositories get a firm-id lambda but
            // no user lambda.
            UserSessions = new SqlUserSessionsRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            BackupPlan = new SqlBackupPlanRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            BeispieldatenProtokoll = new SqlBeispieldatenProtokollRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());

            Firma = new SqlFirmaRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Nummernkreise = new SqlNummernkreiseRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            TextBausteine = new SqlTextBausteineRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            DokumentTextSnapshots = new SqlDokumentTextSnapshotRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Kommentare = new SqlKommentareRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Logger = new SqlLoggerRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            EmailTemplates = new SqlEmailTemplateRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            EmailSendLog = new SqlEmailSendLogRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            EmailEmpfaengerStatus = new SqlEmailEmpfaengerStatusRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            EmailDrafts = new SqlEmailDraftRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            EmailReceived = new SqlEmailReceivedRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            EmailKonten = new SqlEmailKontenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            // EmailGroups, EmailFolderColors, EmailSyncLock, ShopBestandAbgleich and
            // EmailPop3Abholung are likewise firm-scoped without a user lambda.
            EmailGroups = new SqlEmailGroupRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            EmailFolderColors = new SqlEmailFolderColorRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            EmailSyncState = new SqlEmailSyncStateRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            EmailSyncLock = new SqlEmailSyncLockRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            // SQL-Server-Repository für den Shop-Bestandsabgleich.
            ShopBestandAbgleich = new SqlShopBestandAbgleichRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            EmailPop3Abholung = new SqlEmailPop3AbholungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            Roles = new SqlFirmaRoleRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            ProduktBilder = new SqlProduktBilderRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            ArtikelKategorien = new SqlArtikelKategorienRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            DokumentLinks = new SqlDokumentLinksRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            EmailObjektLinks = new SqlEmailObjektLinkRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Hr = new SqlHrRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Kalender = new SqlKalenderRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Versand = new SqlVersandRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            BelegAnhaenge = new SqlBelegAnhangRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);

            Maschinenverwaltung = new SqlMaschinenverwaltungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);

            Arbeitsberichte = new SqlArbeitsberichtRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            // Eingang, Fall and BelegZustand also get only the firm-id lambda.
            Eingang = new SqlEingangRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            Fall = new SqlFallRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            BelegZustand = new SqlBelegZustandRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            DatevProfil = new SqlDatevProfilRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            DatevExportJournal = new SqlDatevExportJournalRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            DatevUebertragung = new SqlDatevUebertragungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            // This user lambda lacks the ?? Guid.Empty fallback, so it yields null rather than
            // Guid.Empty when no membership is loaded. The same holds for Forderungsanalyse,
            // EbayZentrale, BelegGestaltung, EmailMassenversand, Aenderungsprotokoll,
            // BankAutopilotAblage, Verbrauch and the three partner repositories.
            MahnVorbereitungen = new SqlMahnVorbereitungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id);
            // Besides the nullable user id, it gets a lambda for the membership's AnzeigeName,
            // which is null when no membership is loaded.
            Forderungsanalyse = new SqlForderungsanalyseRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id,
                () => CurrentBenutzerFirma?.AnzeigeName);
            EbayZentrale = new SqlEbayZentraleRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id);
            EbayListing = new SqlEbayListingRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            BelegGestaltung = new SqlBelegGestaltungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id);
            Produktlisten = new SqlProduktlistenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            EmailMassenversand = new SqlEmailMassenversandRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id);
            Aenderungsprotokoll = new SqlAenderungsprotokollRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id);
            Vertraege = new SqlVertraegeRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            GutschriftBezuege = new SqlGutschriftBezugRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            // Exposed through the IZahlungsartenQuelle interface and given only the firm-id
            // lambda.
            Zahlungsarten = new SqlZahlungsartenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            BelegAnforderungen = new SqlBelegAnforderungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            KommentarErwaehnungen = new SqlKommentarErwaehnungenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            TeamChat = new SqlChatRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Schnittstelle = new SqlSchnittstelleRepository(
                () => new SqlConnection(_dbConnectionString));
            Kontenplan = new SqlKontenplanRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            BankAutopilotAblage = new SqlBankAutopilotAblageRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id);
            OssAudit = new SqlOssAuditRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            OssLedger = new SqlOssLedgerRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            OssMeldung = new SqlOssMeldungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            OssKonfiguration = new SqlOssKonfigurationRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            BelegKonditionen = new SqlBelegKonditionenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            // This ledger repository is separate from the writer created at the start of the
            // constructor and gets only the firm-id lambda.
            Zahlungsledger = new SqlZahlungsledgerRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            Anlagen = new SqlAnlagenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            EuerFestschreibung = new SqlEuerFestschreibungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            AutomaNet = new SqlAutomaNetRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Auftragsabschluss = new SqlAuftragsabschlussRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            Werkstatt = new SqlWerkstattRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Lieferanten = new SqlLieferantenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            EinkaufBestellungen = new SqlEinkaufBestellungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Mahnwesen = new SqlMahnwesenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Kontierung = new SqlKontierungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            UStJahrFormular = new SqlUStJahrFormularRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);


            // Apart from StatistikBackfill and the shared ledger writer, no repository here
            // receives another one, so the order of these assignments is otherwise free.
            DfvFormular = new SqlDfvFormularRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);

            EuerFormular = new SqlEuerFormularRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            // UStVA-Stammdaten liegen auf SQL Server und nutzen dieselben Firmenkontextfunktionen.
            UStVA = new SqlUStVARepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Bankabstimmung = new SqlBankabstimmungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            BankdatenQr = new SqlBankdatenQrRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            DokumentAutomatisierungen = new SqlDokumentAutomatisierungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            PaypalKonten = new SqlPaypalKontenRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            PaypalInvoiceLinks = new SqlPaypalInvoiceLinksRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            FirmaBankverbindungen = new SqlFirmaBankverbindungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            Lv = new SqlLvRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            MitarbeiterAuswertung = new SqlMitarbeiterAuswertungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            ModuleFieldSettings = new SqlModuleFieldSettingsRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id ?? Guid.Empty);
            ModuleRecordCustomValues = new SqlModuleRecordCustomValuesRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow());
            // ArchiveNotes gets only a connection factory, with no firm or user lambda.
            ArchiveNotes = new SqlArchiveNotesRepository(
                () => new SqlConnection(_dbConnectionString));
            Verbrauch = new SqlVerbrauchsRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id);
            // The three partner repositories get the nullable user lambda, like
            // MahnVorbereitungen.
            PartnerVerknuepfungRepo = new SqlPartnerVerknuepfungRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id);
            PartnerFreigabeRepo = new SqlPartnerFreigabeRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id);
            PartnerAuditLogRepo = new SqlPartnerAuditLogRepository(
                () => new SqlConnection(_dbConnectionString),
                () => GetFirmaIdOrThrow(),
                () => CurrentBenutzerFirma?.User_Id);
        }

        // Realtime: Service Broker der Datenbank aktivieren

        private async Task EnsureServiceBrokerEnabledAsync()
        {
            // The database name comes from the Initial Catalog of the database string. ALTER
            // DATABASE cannot take the name as a parameter, so it is written as a bracketed
            // identifier with ] doubled: a catalog named a]b becomes [a]]b] in the SQL.
            string dbName = new SqlConnectionStringBuilder(_dbConnectionString).InitialCatalog;
            string quotedDbName = dbName.Replace("]", "]]");

            // First a cheap check on the app database itself. DB_NAME() is the connection's
            // current database, so no name parameter is needed.
            await using var con = new SqlConnection(_dbConnectionString);
            await con.OpenAsync();

            await using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT is_broker_enabled FROM sys.databases WHERE name = DB_NAME();";
                object? result = await cmd.ExecuteScalarAsync();
                // Only a value of 1 counts as enabled. A null or DBNull result falls through to
                // the enabling step, whose own IF EXISTS then decides.
                if (result != null && result != DBNull.Value && Convert.ToInt32(result) == 1)
                {
                    return; // Service Broker bereits aktiv.
                }
            }

            // Enabling runs over the master connection, since the statement puts the target
            // database itself into single-user mode.
            await using var serverCon = new SqlConnection(_serverConnectionString);
            await serverCon.OpenAsync();
            await using (var cmd = serverCon.CreateCommand())
            {
                // ENABLE_BROKER needs the database to itself. The batch therefore first switches
                // to SINGLE_USER WITH ROLLBACK IMMEDIATE, which rolls back other sessions' open
                // work and disconnects them, then returns to MULTI_USER. If any step fails, the
                // CATCH block restores MULTI_USER and THROW passes the error on to
                // ExecuteNonQueryAsync. The IF EXISTS re-check leaves the database alone when the
                // broker is already enabled.
                cmd.CommandText = $@"
IF EXISTS (SELECT 1 FROM sys.databases WHERE name = @db AND is_broker_enabled = 0)
BEGIN
    BEGIN TRY
        ALTER DATABASE [{quotedDbName}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
        ALTER DATABASE [{quotedDbName}] SET ENABLE_BROKER;
        ALTER DATABASE [{quotedDbName}] SET MULTI_USER;
    END TRY
    BEGIN CATCH
        ALTER DATABASE [{quotedDbName}] SET MULTI_USER WITH ROLLBACK IMMEDIATE;
        THROW;
    END CATCH
END";
                // @db feeds only the IF EXISTS lookup; the ALTER statements use the quoted name
                // written into the text above.
                cmd.Parameters.AddWithValue("@db", dbName);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Its only step is enabling the Service Broker; it does not call InitAsync, so it does not
        /// create the database first.
        /// </summary>
        public async Task EnsureRealtimePrerequisitesAsync()
        {
            await EnsureServiceBrokerEnabledAsync();
        }

        // Init

        /// <summary>Tabellen, die noch nach der für die übrigen Startpfade verwendeten Bootstrap-Liste hinzugekommen sind.</summary>
        public static readonly Type[] LateAddedBootstrapTableTypes = new[]
        {
            typeof(AuftragArbeitsgang), typeof(ArbeitsgangZeit), typeof(TerminalTaetigkeitsZeit),
            typeof(ArbeitsplanVorlage), typeof(ArbeitsplanVorlagePosition)
        };

        /// <summary>
        /// Prepares the database in a fixed order: create it through master if missing, add the
        /// late-added tables best effort, run the migration runner, then make sure a firm is
        /// loaded. SignInLocalAsync calls this on every sign-in, so each step must stay repeatable
        /// on an existing database.
        /// </summary>
        public async Task InitAsync()
        {
            // Must run first, because every later step connects with the app database string,
            // which fails while the catalog does not exist.
            await EnsureDatabaseExistsAsync();

            // Die spaeter dazugekommenen Tabellen werden vor der Migrationsliste nachgezogen.
            await EnsureLateAddedTablesBestEffortAsync();

            // Gets the database string, AppSchemaVersion, EnsureSchemaAsync as a callback and the
            // assembly that holds SqlMigrationRunner; whether and when the callback runs is
            // decided inside the runner. An exception from it propagates and leaves FirmenModel as
            // it was.
            await SqlMigrationRunner.RunAsync(
                _dbConnectionString,
                AppSchemaVersion,
                EnsureSchemaAsync,
                new Assembly[] { typeof(SqlMigrationRunner).Assembly });

            // The check uses the locked getter, but EnsureDefaultFirmaAsync is awaited outside any
            // lock, because C# does not allow await inside a lock block.
            if (FirmenModel is null)
            {
                var firma = await EnsureDefaultFirmaAsync();
                // Firmenkontext nur unter dem bestehenden Lock atomar festlegen; sonst liest der
                // parallele PDF-Batch eine halb übernommene Firmen-ID.
                lock (_pdfBatchSnapshotSync)
                {
                    // Re-checked under the lock, so a firm set in the meantime, for example by a
                    // concurrent sign-in, is not overwritten by the default. No PropertyChanged is
                    // raised for this assignment.
                    if (_firmenModel is null) _firmenModel = firma;
                }
            }
        }

        /// <summary>
        /// Baut die ebenfalls spaet hinzugekommenen Zeittabellen und Arbeitsplan-Vorlagen mit
        /// <see cref="SqlSchemaMigrator"/> auf. Fehler werden je Tabelle ignoriert.
        /// </summary>
        private async Task EnsureLateAddedTablesBestEffortAsync()
        {
            // Goes through the five types in array order. AuftragArbeitsgang, ArbeitsgangZeit and
            // TerminalTaetigkeitsZeit are also in EnsureSchemaAsync; ArbeitsplanVorlage and
            // ArbeitsplanVorlagePosition appear only here.
            foreach (var type in LateAddedBootstrapTableTypes)
            {
                // An exception is swallowed per type, so one failing table stops neither the next
                // type nor InitAsync. A table that fails here stays missing unless another step
                // creates it.
                try
                {
                    // Uses the Type-based overload, since the types come from an array rather than
                    // generic arguments.
                    await SqlSchemaMigrator.EnsureTableAsync(_dbConnectionString, type);
                }
                catch (Exception)
                {
                }
            }
        }

        // -------------------- helpers --------------------

        /// <summary>Legt die app-weite Tabellenstruktur an oder gleicht sie nach.</summary>
        private async Task EnsureSchemaAsync()
        {
            // Runs every step in sequence, each awaited before the next, and the first exception
            // stops the rest. Firma and BenutzerFirma come first, and the index and column steps
            // come last, after the tables they touch.
            await SqlSchemaMigrator.EnsureTableAsync<Firma>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<BenutzerFirma>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<UserSession>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<BackupPlanModel>(_dbConnectionString);
            // The unique firm index for backup plans is added right after its table, since an
            // index needs the table to exist.
            await SqlBackupPlanSchema.EnsureUniqueFirmaIndexAsync(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<BeispieldatenProtokollEintrag>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Kunde>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Produkt>(_dbConnectionString);
            // The web product lives in the same table; this adds its columns to Produkte.
            await SqlSchemaMigrator.EnsureTableAsync<ProduktWebsite>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<eBayAuthTokenModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Dokument>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<BelegModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Lagerbestand>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LagerOrt>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Lagerbewegung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EbayFeedbackEntry>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Firma_EinstellungenModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Nummernkreis>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<DokumentBausteinModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<KommentarModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LoggerModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EmailTemplatesModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EmailTemplateFolder>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EmailTemplatesSendedModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EmailSendLogModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EmailEmpfaengerStatusModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EmailDraftModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EmailReceivedModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EmailKonto>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EmailGroupModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EmailSyncStateModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EmailSyncLockModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<FirmaRole>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ProduktBild>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<BelegEntryLine>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ZahlungseingangModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<eBayLimiter>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<eBayOrder>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<eBayProdukt>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ArtikelKategorie>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<DokumentLink>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EmailObjektLink>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Abteilung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Mitarbeiter>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrZeitbuchung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrPause>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrAbwesenheit>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrAenderungsProtokoll>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrGenehmigung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrAussendienst>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrSchichtVorlage>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrSchichtZuweisung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrWochenplan>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrPlanAenderung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrArbeitsortEinstellung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrArbeitsortAbweichung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.HrAuswertung.MitarbeiterKostenEintrag>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.HrAuswertung.MitarbeiterNotiz>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.HrAuswertung.MitarbeiterVerguetung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.HrAuswertung.VerguetungAuditLog>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LagerplatzQrCode>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LagerplatzHistorie>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LagerplatzFavorit>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LagerplatzInventur>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<InventurPosition>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<MaschinenMaterial>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Maschine>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<MaschineKategorie>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<MaschinenDokument>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<MaschinenErsatzteil>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<MaschinenHistorie>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Reparatur>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Wartungsaufgabe>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Wartungsvorlage>(_dbConnectionString);
            // These three tables are also in LateAddedBootstrapTableTypes, so on a normal
            // InitAsync they may already exist from the best-effort pass; EnsureTableAsync is
            // called for them again either way.
            await SqlSchemaMigrator.EnsureTableAsync<AuftragArbeitsgang>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ArbeitsgangZeit>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<TerminalTaetigkeitsZeit>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Lieferant>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LieferantKontakt>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LieferantBankverbindung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LieferantProdukt>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LieferantenDokument>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LieferantenBewertung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<KundenAnsprechpartner>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<BankdatenQrModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<FirmaBankverbindung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<BankAbstimmungModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<BankTransaktionModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<PaypalKontoModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<PaypalInvoiceLinkModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ModuleRecordCustomValue>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<KundeLieferadresse>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EinkaufBestellung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EinkaufBestellPosition>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Buchhaltung.PaymentTransaction>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Buchhaltung.PaymentAllocation>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Kalender.KalenderBenutzerEinstellung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Kalender.KalenderErinnerung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Kalender.KalenderKategorie>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Kalender.KalenderSerie>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Kalender.KalenderTerminTeilnehmer>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Kalender.KalenderTermin>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Lager.Inventur.Kampagne.InventurKampagnePerson>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Lager.Inventur.Kampagne.InventurKampagnePlatz>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Lager.Inventur.Kampagne.InventurKampagnePlatzZuweisung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Lager.Inventur.Kampagne.InventurKampagneProtokollEintrag>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Lager.Inventur.Kampagne.InventurKampagneSitzung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Lager.Inventur.Kampagne.InventurKampagne>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Lager.Reservierung.AuftragReservierungProtokoll>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Lager.Reservierung.AuftragReservierungZuteilung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Lager.Reservierung.AuftragReservierung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Lager.Regalfoto.LagerFotoMarkierung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Lager.Regalfoto.LagerFoto>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<VerbrauchsArtikel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<VerbrauchsBestand>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<VerbrauchsBewegung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<VerbrauchsKategorie>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Kostenstelle>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EingangHistorie>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Eingangsanhang>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Eingangserwartung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Eingangsposition>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Eingangsvorgang>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Serviceanfrage>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ReklamationAnhang>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ReklamationHistorie>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ReklamationKontakt>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ReklamationPosition>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Reklamation>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ObjektDokument>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ObjektFeld>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ObjektFeldWert>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ObjektTermin>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ReparaturArbeitszeit>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ReparaturLaufkarte>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ReparaturMitarbeiterZuordnung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ReparaturProblemVorlageErsatzteil>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ReparaturProblemVorlageMedium>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ReparaturProblemVorlage>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ReparaturProblemVorlageSchritt>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ReparaturZeitEreignis>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Arbeitsberichte.ArbeitsberichtNotiz>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Arbeitsberichte.ArbeitsberichtPosition>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Arbeitsberichte.ArbeitsberichtQsDetails>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Arbeitsberichte.Arbeitsbericht>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LieferantBeschaffungsKategorie>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LieferantBeschaffungsprofil>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LieferantenKategorie>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LieferantPosition>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<LieferantKategorieZuordnung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EinkaufFeld>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EinkaufFeldWert>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Beleg.BelegAnforderung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<BelegHistorie>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<BelegKonditionsBaustein>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<BelegAnhang>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Beleg.GutschriftBezugZeile>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<VertragBelegZuordnung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Vertrag>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrDokumentFeldAusblendung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrDokumentFeldVorlage>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrEinstellungen>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrMitarbeiterBemerkung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrMitarbeiterDokument>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrMitarbeiterEigentum>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrMitarbeiterQualifikation>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<HrMonatssaldo>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Hr.HrZeitkontoKorrektur>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<DokumentAutomatisierung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<DokumentAutomatisierungLauf>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<DokumentTextSnapshot>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Kommentare.KommentarErwaehnung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.TeamChat.ChatNachricht>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EmailPop3AbholungModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EmailFolderColorModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Ansichten.ModulAnsicht>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ModuleFieldSetting>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Cms.Produktlisten.ProduktlisteZeile>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Cms.Produktlisten.ProduktlisteLaufZeile>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Integrationen.AutomaNet.AutomaNetKonfiguration>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Integrationen.AutomaNet.AutomaNetProduktSync>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Integrationen.AutomaNet.AutomaNetSyncLogEintrag>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Kontierung.LineKontierung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Kontierung.BuchungsLernEintrag>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Kontierung.KontierungsModelInfo>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Kontierung.PartnerKontierungsDefault>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Kontierung.KontierungsRegel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Kontierung.KontierungsSemantikMapping>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<FreigabeVerlaufModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EurKonto>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<Anlagegut>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Buchhaltung.DatevProfil>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Tax.Euer.EuerFestschreibung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Tax.Euer.EuerFestschreibungZeile>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<EuerFormularDatensatz>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<UStJahrFormularDatensatz>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<UStVASupabaseModel>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<DfvFormularDatensatz>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Tax.OssAuditEintrag>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Tax.OssKonfiguration>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Tax.OssReturn>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Tax.OssReturnLine>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Tax.OssSteuersatzZeile>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Tax.OssTransaction>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Tax.OssExchangeRate>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SupabaseRepository.FirmaUmsatzsteuerStatusZeile>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SupabaseRepository.FirmaWirtschaftsjahrZeile>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SupabaseRepository.BankAutopilotAblageZeile>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Partner.PartnerAuditLog>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Partner.PartnerFreigabe>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Partner.PartnerVerknuepfung>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ZahlungsartZeile>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<ActivityLog>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Lv.LvElement>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Lv.LvProjekt>(_dbConnectionString);
            await SqlSchemaMigrator.EnsureTableAsync<SharedModels.Lv.LvTextbaustein>(_dbConnectionString);
            // Index creation checks only the name, so an existing index of that name keeps its old
            // columns. Every index made here is non-unique.
            await EnsureIndexAsync("Kunden", "IX_Kunden_firmaId", "[firma_id]");
            await EnsureIndexAsync("Produkte", "IX_Produkte_firmaId", "[firma_id]");
            // The column list is passed as raw SQL and may carry a sort order; this one indexes
            // firma_id, DokumentTyp and Nr descending.
            await EnsureIndexAsync("Dokumente", "IX_Dokumente_firma_typ_nr", "[firma_id],[DokumentTyp],[Nr] DESC");
            await EnsureIndexAsync("dokument_links", "IX_dokument_links_firma_from", "[firma_id],[from_dokument_id]");
            await EnsureIndexAsync("dokument_links", "IX_dokument_links_firma_to", "[firma_id],[to_dokument_id]");
            // The four code columns are narrowed from nvarchar(max) to nvarchar(450) before the
            // indexes below, because SQL Server does not allow a max column as an index key
            // column. 450 characters take 900 bytes.
            await EnsureColumnBoundedNVarcharAsync("lagerorte", "technische_id");
            await EnsureColumnBoundedNVarcharAsync("lagerorte", "qr_code");
            await EnsureColumnBoundedNVarcharAsync("lagerorte", "kurzcode");
            await EnsureColumnBoundedNVarcharAsync("lagerplatz_qrcodes", "code");
            // These indexes rely on the narrowing above. Where a column was not nvarchar(max), the
            // narrowing left it with whatever type it had.
            await EnsureIndexAsync("lagerorte", "IX_lagerorte_technische_id", "[firma_id],[technische_id]");
            await EnsureIndexAsync("lagerorte", "IX_lagerorte_qr_code", "[firma_id],[qr_code]");
            await EnsureIndexAsync("lagerorte", "IX_lagerorte_kurzcode", "[firma_id],[kurzcode]");
            await EnsureIndexAsync("lagerplatz_qrcodes", "IX_lagerplatz_qrcodes_code", "[firma_id],[code]");
            await EnsureIndexAsync("lagerplatz_historie", "IX_lagerplatz_historie_lagerort", "[firma_id],[lagerort_id]");
            await EnsureIndexAsync("lagerplatz_historie", "IX_lagerplatz_historie_produkt", "[firma_id],[produkt_id]");
            await EnsureIndexAsync("lagerplatz_favoriten", "IX_lagerplatz_favoriten_benutzer", "[firma_id],[benutzer_id]");
            // Here the lengths are given explicitly, 128 for module_name and 256 for
            // column_unique_key. The IX_mrcv_column key is therefore at most 256 + 512 bytes plus
            // the firm id.
            await EnsureColumnBoundedNVarcharAsync("module_record_custom_values", "module_name", 128);
            await EnsureColumnBoundedNVarcharAsync("module_record_custom_values", "column_unique_key", 256);
            await EnsureIndexAsync("module_record_custom_values", "IX_mrcv_record", "[firma_id],[module_name],[record_id]");
            await EnsureIndexAsync("module_record_custom_values", "IX_mrcv_column", "[firma_id],[module_name],[column_unique_key]");
        }

        /// <summary>
        /// Signs a user in locally. After InitAsync, it finds or creates the user's Firmen_Benutzer
        /// row, loads firm, membership and member list, and then raises PropertyChanged for all
        /// three. Resolution order: an existing row by user_id, then a pending invitation by name
        /// or e-mail, then LokaleFirmaZuordnung, and finally a new Hauptbesitzer row in the default
        /// firm.
        /// </summary>
        public async Task SignInLocalAsync(Guid userGuid, string username)
        {
            // Both checks run before InitAsync, so empty input fails without touching the
            // database.
            if (userGuid == Guid.Empty) throw new InvalidOperationException("UserGuid ist leer.");
            if (string.IsNullOrWhiteSpace(username)) throw new InvalidOperationException("Username ist leer.");

            // InitAsync runs on every sign-in and may already set FirmenModel to the first firm;
            // step 3 below replaces it with the firm from the membership.
            await InitAsync();

            // One connection serves all following commands, and each reader is disposed or closed
            // before the next command runs on it.
            await using var con = new SqlConnection(_dbConnectionString);
            await con.OpenAsync();

            // 1) Firma-Zuordnung per user_id
            int? firma_id = null;
            // With memberships in several firms, the lowest firma_id wins: a user in firms 7 and 3
            // is signed into firm 3.
            await using (var cmd = new SqlCommand(@"
SELECT TOP 1 [firma_id]
FROM dbo.[Firmen_Benutzer]
WHERE [user_id] = @uid
ORDER BY [firma_id];", con))
            {
                cmd.Parameters.AddWithValue("@uid", userGuid);
                var scalar = await cmd.ExecuteScalarAsync();
                // No row gives null or DBNull, which leaves firma_id null and leads into the
                // bootstrap path.
                if (scalar != null && scalar != DBNull.Value)
                    firma_id = Convert.ToInt32(scalar);
            }

            // 2) Bootstrap: noch keine Zuordnung
            if (firma_id is null)
            {
                // 2.1) Pending-Einladung: Eintrag hat Benutzername/E-Mail, aber noch keine user_id.
                //      Wir hängen die user_id an, anstatt einen Duplikat-Eintrag zu erstellen.
                await using (var cmd = new SqlCommand(@"
SELECT TOP 1 [id], [firma_id]
FROM dbo.[Firmen_Benutzer]
WHERE ([Benutzername] = @username OR [Email] = @username)
  AND ([user_id] IS NULL OR [user_id] = '00000000-0000-0000-0000-000000000000')
ORDER BY [id];", con))
                {
                    // The same string is compared with both Benutzername and Email, and only rows
                    // with no user attached count. ORDER BY id picks the oldest of several
                    // matches.
                    cmd.Parameters.AddWithValue("@username", username);
                    await using var r = await cmd.ExecuteReaderAsync();
                    if (await r.ReadAsync())
                    {
                        // Both values are read before the reader is closed, because a connection
                        // without multiple active result sets cannot run the UPDATE while a reader
                        // is still open on it.
                        int pendingId = Convert.ToInt32(r["id"]);
                        firma_id = Convert.ToInt32(r["firma_id"]);
                        await r.CloseAsync();

                        // Attaches the user to the pending row. Non-empty name and e-mail are
                        // kept, and empty ones take the login name. A licence end that is null or
                        // already past becomes one year from now, while a future one is kept: an
                        // end last month becomes one year from today, and an end in three months
                        // stays. The note is set only when it is empty.
                        await using (var attach = new SqlCommand(@"
UPDATE dbo.[Firmen_Benutzer]
SET [user_id] = @uid,
    [Benutzername] = COALESCE(NULLIF([Benutzername], ''), @username),
    [Email] = COALESCE(NULLIF([Email], ''), @username),
    [aktiv] = 1,
    [lizenzEndetAm] = CASE WHEN [lizenzEndetAm] IS NULL OR [lizenzEndetAm] < SYSUTCDATETIME() THEN DATEADD(year, 1, SYSUTCDATETIME()) ELSE [lizenzEndetAm] END,
    [notiz] = CASE WHEN NULLIF([notiz], '') IS NULL THEN 'Local Einladung angenommen' ELSE [notiz] END
WHERE [id] = @id;", con))
                        {
                            attach.Parameters.AddWithValue("@uid", userGuid);
                            attach.Parameters.AddWithValue("@username", username);
                            attach.Parameters.AddWithValue("@id", pendingId);
                            await attach.ExecuteNonQueryAsync();
                        }
                    }
                }
            }
            // Still null only when no pending row matched; a firma_id set above skips this whole
            // block.
            if (firma_id is null)
            {
                // 2.2) Kein Pending-Eintrag: Zuordnung bestimmen oder „Default Firma" anlegen
                var zuordnung = await LokaleFirmaZuordnung.BestimmeAsync(con, username);

                // LokaleFirmaZuordnung decides using the same connection and login name.
                // EinladungErforderlich ends the sign-in with an exception before anything is
                // written, and any value other than the two named here falls to the default-firm
                // branch.
                if (zuordnung.Art == FirmaZuordnungArt.EinladungErforderlich)
                {
                    throw new InvalidOperationException(
                        "Kein Firmenzugang für diesen Benutzer. Bitte lassen Sie sich von Ihrem Firmen-Administrator einladen.");
                }
                else if (zuordnung.Art == FirmaZuordnungArt.EinladungAnnehmen)
                {
                    // The firm comes from the decision, while the row to attach is the one named
                    // by PendingMembershipId.
                    firma_id = zuordnung.FirmaId;

                    await using (var cmd = new SqlCommand(@"
UPDATE dbo.[Firmen_Benutzer]
SET [user_id] = @uid,
    [aktiv] = 1,
    [notiz] = CASE WHEN NULLIF([notiz], '') IS NULL THEN 'Local Einladung angenommen' ELSE [notiz] END
WHERE [id] = @id;", con))
                    {
                        cmd.Parameters.AddWithValue("@uid", userGuid);
                        // EinladungAnnehmen is expected to carry PendingMembershipId, and .Value
                        // throws InvalidOperationException when it is null. Unlike the
                        // pending-invitation path, name, e-mail and licence end stay as they are.
                        cmd.Parameters.AddWithValue("@id", zuordnung.PendingMembershipId!.Value);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
                else
                {
                    // Uses the firm InitAsync already loaded, if any; otherwise
                    // EnsureDefaultFirmaAsync returns the lowest-Id firm or creates one. A user
                    // with no membership and no invitation therefore joins that firm as
                    // Hauptbesitzer.
                    FirmenModel ??= await EnsureDefaultFirmaAsync();
                    firma_id = FirmenModel.Id;

                    // Firmen_Benutzer-Eintrag für diesen neuen Benutzer erstellen.
                    await using (var cmd = new SqlCommand(@"
INSERT INTO dbo.[Firmen_Benutzer]
(
    [created_at], [user_id], [firma_id], [rolle], [aktiv], [eingeladen_am],
    [Benutzername], [Email], [lizenzkey], [lizenzEndetAm], [notiz]
)
VALUES
(
    @createdAt, @uid, @firma_id, @rolle, @aktiv, @eingeladenAm,
    @benutzername, @email, @lizenzkey, @lizenzEndetAm, @notiz
);", con))
                    {
                        // The new row gets role Hauptbesitzer, active, an empty licence key,
                        // e-mail equal to the login name and a licence ending one year from now.
                        // created_at and eingeladen_am each read the clock separately.
                        cmd.Parameters.AddWithValue("@createdAt", DateTime.UtcNow);
                        cmd.Parameters.AddWithValue("@uid", userGuid);
                        cmd.Parameters.AddWithValue("@firma_id", firma_id.Value);
                        cmd.Parameters.AddWithValue("@rolle", "Hauptbesitzer");
                        cmd.Parameters.AddWithValue("@aktiv", true);
                        cmd.Parameters.AddWithValue("@eingeladenAm", DateTime.UtcNow);
                        cmd.Parameters.AddWithValue("@benutzername", username);
                        cmd.Parameters.AddWithValue("@email", username);
                        cmd.Parameters.AddWithValue("@lizenzkey", string.Empty);
                        cmd.Parameters.AddWithValue("@lizenzEndetAm", DateTime.UtcNow.AddYears(1));
                        cmd.Parameters.AddWithValue("@notiz", "Local Bootstrap (Hauptbesitzer)");
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }

            // 3) Firma laden
            await using (var cmd = new SqlCommand("SELECT TOP 1 * FROM dbo.[Firmen] WHERE [Id]=@id;", con))
            {
                // firma_id.Value throws InvalidOperationException if no branch above set the firm
                // id.
                cmd.Parameters.AddWithValue("@id", firma_id.Value);
                await using var r = await cmd.ExecuteReaderAsync();
                // A membership that points at a missing firm ends here; FirmenModel keeps whatever
                // InitAsync or the default branch set.
                if (!await r.ReadAsync()) throw new InvalidOperationException("Firma nicht gefunden (lokal).");

                // Replaces the firm through the locked setter; it can differ from the firm
                // InitAsync picked. Until step 4, CurrentBenutzerFirma still holds any earlier
                // membership, so GetFirmaIdOrThrow can reject the pair in between.
                FirmenModel = LokaleFirmaAnmeldung.LeseFirma(r);
            }

            // 4) Aktuelle BenutzerFirma des angemeldeten Benutzers laden und prüfen ob der Benutzer aktiv ist.
            await using (var cmd = new SqlCommand(@"
SELECT TOP 1 *
FROM dbo.[Firmen_Benutzer]
WHERE [user_id]=@uid AND [firma_id]=@fid;", con))
            {
                cmd.Parameters.AddWithValue("@uid", userGuid);
                // Uses the id of the firm just loaded, so the membership row matches FirmenModel.
                cmd.Parameters.AddWithValue("@fid", FirmenModel.Id);

                await using var r = await cmd.ExecuteReaderAsync();
                if (!await r.ReadAsync()) throw new InvalidOperationException("BenutzerFirma nicht gefunden (lokal).");

                // Set before the active check so that the check can read it; an inactive
                // membership is cleared again right below.
                CurrentBenutzerFirma = SqlModelMapper.Map<BenutzerFirma>(r);
            }

            // An inactive membership is removed again and the sign-in fails. FirmenModel stays set
            // to the firm from step 3, and the member list is not reloaded.
            if (CurrentBenutzerFirma is not null && !CurrentBenutzerFirma.Aktiv)
            {
                CurrentBenutzerFirma = null;
                throw new InvalidOperationException(
                    "Dieses Benutzerkonto wurde deaktiviert. Bitte wenden Sie sich an Ihren Administrator.");
            }

            // 5) Alle Benutzer der Firma laden
            var all = new List<BenutzerFirma>();
            // There is no filter besides the firm, so the list includes inactive members and
            // pending rows without a user id.
            await using (var cmd = new SqlCommand(@"
SELECT *
FROM dbo.[Firmen_Benutzer]
WHERE [firma_id]=@fid;", con))
            {
                cmd.Parameters.AddWithValue("@fid", FirmenModel.Id);

                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    all.Add(SqlModelMapper.Map<BenutzerFirma>(r));
            }

            // A new collection replaces the old one, so bindings to the previous instance learn of
            // the change only through the PropertyChanged raised below.
            BenutzerFirmaModelsAll = new ObservableCollection<BenutzerFirma>(all);

            // The notifications come only after every step has succeeded; if an exception was
            // thrown earlier, fields may already have changed without any event.
            OnPropertyChanged(nameof(FirmenModel));
            OnPropertyChanged(nameof(CurrentBenutzerFirma));
            OnPropertyChanged(nameof(BenutzerFirmaModelsAll));
        }

        /// <summary>
        /// Clears firm and membership through the locked setters, so firm-scoped repository calls
        /// fail in GetFirmaIdOrThrow until the next sign-in or InitAsync. Connection strings and
        /// repositories stay as they are, and no PropertyChanged is raised.
        /// </summary>
        public Task SignOutAsync()
        {
            CurrentBenutzerFirma = null;
            FirmenModel = null;
            BenutzerFirmaModelsAll = new ObservableCollection<BenutzerFirma>();
            return Task.CompletedTask;
        }


        private async Task EnsureDatabaseExistsAsync()
        {
            // The catalog name comes from the database string, while the command runs on the
            // master string because the catalog may not exist yet.
            var dbName = new SqlConnectionStringBuilder(_dbConnectionString).InitialCatalog;

            await using var con = new SqlConnection(_serverConnectionString);
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // DB_ID takes the name as a parameter, but CREATE DATABASE needs it written into the
            // text, so it is bracket-quoted with ] doubled. Nothing happens when the database
            // already exists.
            cmd.CommandText = $@"
IF DB_ID(@db) IS NULL
BEGIN
    CREATE DATABASE [{dbName.Replace("]", "]]")}];
END";
            cmd.Parameters.AddWithValue("@db", dbName);
            await cmd.ExecuteNonQueryAsync();
        }

        private async Task<Firma> EnsureDefaultFirmaAsync()
        {
            // Name given to a firm created here; it is used only when the Firmen table has no row
            // yet.
            const string name = "Default Firma";

            await using var con = new SqlConnection(_dbConnectionString);
            await con.OpenAsync();

            // Bestehende Firma bevorzugen.
            await using (var existing = new SqlCommand("SELECT TOP 1 * FROM dbo.[Firmen] ORDER BY [Id]", con))
            {
                // Any existing firm wins. The row with the lowest Id is read in full through
                // LokaleFirmaAnmeldung.LeseFirma, and no insert happens.
                await using var er = await existing.ExecuteReaderAsync();
                if (await er.ReadAsync())
                    return LokaleFirmaAnmeldung.LeseFirma(er);
            }

            // Der Insert liefert die neue Id und den gespeicherten firmen_hash zurück.
            await using var cmd = new SqlCommand(@"
DECLARE @neu TABLE ([Id] INT);
INSERT INTO dbo.[Firmen]([Name])
OUTPUT INSERTED.[Id] INTO @neu([Id])
VALUES(@name);
SELECT TOP 1 f.[Id], f.[firmen_hash]
FROM dbo.[Firmen] f
WHERE f.[Id] IN (SELECT [Id] FROM @neu);", con);
            // The new Id is captured with OUTPUT INTO a table variable and then used to select the
            // stored row, so firmen_hash comes back as the database stored it rather than being
            // built here.
            cmd.Parameters.AddWithValue("@name", name);

            await using var r = await cmd.ExecuteReaderAsync();
            // If the select after the insert returns no row, the method throws rather than
            // returning a Firma with Id 0.
            if (!await r.ReadAsync())
                throw new InvalidOperationException("Die Default-Firma konnte nicht angelegt werden.");

            // The returned object carries only Id, Name and FirmenHash, unlike the existing-firm
            // path, which reads every column. A null hash becomes an empty string.
            return new Firma
            {
                Id = r.GetInt32(0),
                Name = name,
                FirmenHash = r.IsDBNull(1) ? "" : r.GetString(1)
            };
        }


        /// <summary>
        /// Narrows a column to nvarchar(maxLength) only when it exists in dbo and is currently
        /// nvarchar(max). A missing table or column, or any other type or length, is left alone, so
        /// repeated runs change nothing. The narrowed column becomes nullable whatever it was
        /// before, and the ALTER fails if a stored value is longer than the new length.
        /// </summary>
        private async Task EnsureColumnBoundedNVarcharAsync(string tableName, string columnName, int maxLength = 450)
        {
            await using var con = new SqlConnection(_dbConnectionString);
            await con.OpenAsync();

            // Table and column names cannot be parameters of ALTER TABLE, so the statement is
            // built inside SQL, with QUOTENAME for the column, and run through sp_executesql; the
            // lookups themselves are parameterized.
            var sql = @"
IF EXISTS (
    SELECT 1
    FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_SCHEMA = 'dbo'
      AND TABLE_NAME   = @tableName
      AND COLUMN_NAME  = @columnName
)
BEGIN
    IF EXISTS (
        SELECT 1
        FROM sys.columns c
        JOIN sys.types t ON c.user_type_id = t.user_type_id
        WHERE c.object_id = OBJECT_ID(@fullTableName)
          AND c.name = @columnName
          AND t.name = 'nvarchar'
          AND c.max_length = -1
    )
    BEGIN
        DECLARE @sql NVARCHAR(MAX) =
            N'ALTER TABLE ' + @fullTableName +
            N' ALTER COLUMN ' + QUOTENAME(@columnName) +
            N' NVARCHAR(' + CAST(@maxLen AS NVARCHAR(10)) + N') NULL;';
        EXEC sp_executesql @sql;
    END
END";

            await using var cmd = new SqlCommand(sql, con);
            cmd.Parameters.AddWithValue("@tableName", tableName);
            cmd.Parameters.AddWithValue("@columnName", columnName);
            // The table name is wrapped as dbo.[name] here, so lagerorte becomes dbo.[lagerorte]
            // for both OBJECT_ID and the ALTER.
            cmd.Parameters.AddWithValue("@fullTableName", $"dbo.[{tableName}]");
            cmd.Parameters.AddWithValue("@maxLen", maxLength);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Creates a non-unique index only when no index of that name exists on the table. An
        /// existing index of the same name is left as it is, even if its columns differ.
        /// </summary>
        private async Task EnsureIndexAsync(string tableName, string indexName, string columnsSql)
        {
            await using var con = new SqlConnection(_dbConnectionString);
            await con.OpenAsync();

            // The index name goes through QUOTENAME, while the table name and column list are
            // concatenated as given. columnsSql must therefore already be valid SQL with its own
            // brackets and optional DESC, as in the calls from EnsureSchemaAsync.
            var sql = @"
IF NOT EXISTS (
    SELECT 1
    FROM sys.indexes
    WHERE name = @indexName
      AND object_id = OBJECT_ID(@fullTableName)
)
BEGIN
    DECLARE @sql NVARCHAR(MAX) =
        N'CREATE INDEX ' + QUOTENAME(@indexName) +
        N' ON ' + @fullTableName + N' (' + @cols + N');';

    EXEC sp_executesql @sql, N'@indexName sysname, @fullTableName nvarchar(300), @cols nvarchar(max)',
        @indexName=@indexName, @fullTableName=@fullTableName, @cols=@cols;
END";

            await using var cmd = new SqlCommand(sql, con);
            cmd.Parameters.AddWithValue("@indexName", indexName);
            // For Dokumente the statement becomes CREATE INDEX [IX_Dokumente_firma_typ_nr] ON
            // dbo.[Dokumente] ([firma_id],[DokumentTyp],[Nr] DESC);.
            cmd.Parameters.AddWithValue("@fullTableName", $"dbo.[{tableName}]");
            cmd.Parameters.AddWithValue("@cols", columnsSql);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Sammelt die unveränderlichen Kontextwerte für den PDF-Batch.
        /// Es wird bewusst keine Query oder Verbindung auf dieser Instanz genutzt.
        /// </summary>
        public PdfBatchDatabaseContextSnapshot CapturePdfBatchDatabaseSnapshot()
        {
            // Every read happens under one lock, so the connection string, firm and membership in
            // the snapshot belong together even while UseConnectionStrings, sign-in or sign-out
            // run on other threads.
            lock (_pdfBatchSnapshotSync)
            {
                // The checks run before anything is built. A missing database string, or a missing
                // firm or membership, ends in an exception, so no snapshot is made from half a
                // state.
                if (string.IsNullOrWhiteSpace(_dbConnectionString))
                    throw new InvalidOperationException("Die SQL-Server-Datenbank ist nicht konfiguriert.");
                if (_firmenModel is null || _currentBenutzerFirma is null)
                    throw new InvalidOperationException("Für den PDF-Batch fehlt die SQL-Server-Anmeldung.");

                var builder = new SqlConnectionStringBuilder(_dbConnectionString);
                // DataSource and InitialCatalog are normalized, so differently written names of
                // the same server and database give the same key.
                var server = NormalizeIdentity(builder.DataSource);
                var database = NormalizeIdentity(builder.InitialCatalog);
                var firmaId = _firmenModel.Id;
                // BenutzerFirmaId is the membership's Firma_Id, while FirmenModelId comes from the
                // loaded firm; both are passed on as read.
                var firmaKontextId = _currentBenutzerFirma.Firma_Id;
                var userId = _currentBenutzerFirma.User_Id;
                // The batch repository gets only the connection string and the ids, not this
                // instance, so later changes here don't reach a running batch. With DataSource
                // ".\SQLEXPRESS01" and catalog "BribeRio", the key is
                // ".\sqlexpress01/briberio".
                var repository = new SqlServerPdfBatchRepositorySnapshot(
                    _dbConnectionString,
                    $"{server}/{database}",
                    firmaId,
                    userId);

                // The user id fills both UserId and AuthenticatedUserId.
                return new PdfBatchDatabaseContextSnapshot(
                    ProviderTag: "sqlserver",
                    ServerOrHost: server,
                    DatabaseOrProject: database,
                    FirmenModelId: firmaId,
                    BenutzerFirmaId: firmaKontextId,
                    UserId: userId,
                    AuthenticatedUserId: userId,
                    Repository: repository);
            }
        }

        /// <summary>
        /// Makes names compare equal regardless of case, surrounding spaces and trailing dots; null
        /// becomes empty. For example, "BribeRio." becomes "briberio", while a leading dot as
        /// in ".\SQLEXPRESS01" is kept.
        /// </summary>
        private static string NormalizeIdentity(string value)
        {
            // Vereinheitlicht Server- und Datenbanknamen für den Snapshot-Schlüssel.
            return (value ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        }

        /// <summary>
        /// Supplies the firm id to most repositories each time one asks for it. It reads both
        /// fields under the lock, so it cannot pair a firm from one sign-in with a membership from
        /// another.
        /// </summary>
        public int GetFirmaIdOrThrow()
        {
            lock (_pdfBatchSnapshotSync)
            {
                // Fails when no firm is loaded or its Id is zero or negative, as after
                // SignOutAsync.
                if (_firmenModel is null || _firmenModel.Id <= 0)
                    throw new InvalidOperationException("Keine gültige Firma geladen. InitAsync() ausführen.");

                // The mismatch check applies only while a membership is set. After InitAsync
                // without a sign-in, the firm id is returned with no membership to compare. A
                // membership for firm 3 with FirmenModel 5 throws.
                if (_currentBenutzerFirma is not null && _currentBenutzerFirma.Firma_Id != _firmenModel.Id)
                    throw new InvalidOperationException("Firmenkontext stimmt nicht mit der angemeldeten Benutzerfirma überein.");

                return _firmenModel.Id;
            }
        }
    }
}
