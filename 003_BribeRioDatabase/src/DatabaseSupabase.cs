/*
 * Provides the company database over Supabase, using Postgrest for tables and Gotrue for sign-in.
 * The constructor builds the client and creates every repository up front, passing this instance
 * so each one can read session and company when it is called. SignInAsync stores the session and
 * then WaehleFirmaAsync finds and loads the company. Until both have run, EnsureSessionValidAsync
 * and GetFirmaIdOrThrow throw, and SignOutAsync returns to that state. The company and its user
 * profile are read and written under one lock, so checks and snapshots see a matching pair, and
 * WithAutoRetryAsync wraps calls with session checks and network retries.
 */
using BribeRio.Database.Analyse.Ki;
using BribeRio.Database.SqlRepository;
using BribeRio.Database.SupabaseRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Eingang;
using BribeRio.SharedModels.Reklamationen;
using BribeRio.SharedModels.Zahlungsarten;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace BribeRio.Database
{
    /// <summary>
    /// Zugriff auf alle Firmendaten über Supabase. Anmeldung über Gotrue, Firmenwahl über die
    /// Tabellen Firmen und Firmen_Benutzer, wie DatabaseSqlServer es lokal tut. Jedes Repository
    /// bekommt diese Instanz und liest Client, Session und Firma erst beim Aufruf.
    /// </summary>
    public class DatabaseSupabase : IBribeRioDatabase, INotifyPropertyChanged
    {
        /// <summary>Schützt Firma und Benutzerfirma, damit beide vom selben Zeitpunkt stammen.</summary>
        private readonly object _kontextSync = new();
        /// <summary>
        /// In WaehleFirmaAsync both fields are written together inside the lock. GetFirmaIdOrThrow
        /// compares them, so they must refer to the same company.
        /// </summary>
        private Firma? _firmenModel;
        private BenutzerFirma? _currentBenutzerFirma;

        /// <summary>Versuche eines Aufrufs in WithAutoRetryAsync bei Netzwerkverlust.</summary>
        private const int MaxVersuche = 3;
        /// <summary>
        /// Shared by the session check and company selection, so a deactivated account gets the
        /// same message from both.
        /// </summary>
        private const string Deaktiviert = "Dieses Benutzerkonto wurde deaktiviert. Bitte wenden Sie sich an Ihren Administrator.";

        /// <summary>
        /// Only the URL must be non-blank, otherwise ArgumentNullException is thrown. A null key is
        /// passed on as an empty string.
        /// </summary>
        public DatabaseSupabase(string supabaseUrl, string supabaseKey)
        {
            if (string.IsNullOrWhiteSpace(supabaseUrl)) throw new ArgumentNullException(nameof(supabaseUrl));
            SupabaseBasisUrl = supabaseUrl;
            Client = new BribeRioSupabaseClient(supabaseUrl, supabaseKey ?? string.Empty);
            // The connection monitor's ping target is set here, before any repository or retry
            // wrapper can report to it.
            CloudVerbindung.KonfigurierePing(supabaseUrl);

            // Repositories (Supabase)
            Kunden = new KundenRepository(this);
            Produkte = new ProdukteRepository(this);
            EbayAuthTokens = new EbayAuthTokenRepository(this);
            EbayImport = new EbayImportRepository(this);
            ZahlungsledgerSchreiber = new SupabaseZahlungsledgerSchreiber(this);
            Dokumente = new DokumenteRepository(this);
            StatistikAuswertung = new SupabaseStatistikAuswertungRepository(this);
            KundenKennzahlen = new SupabaseKundenKennzahlRepository(this);
            ModulAnsichten = new SupabaseModulAnsichtenRepository(this);
            // Created without arguments, unlike the repositories around it.
            StatistikBackfill = new SupabaseStatistikBackfillService();
            RechnungeingangsBuch = new RechnungeingangsBuchRepository(this);
            DatevProfil = new SupabaseDatevProfilRepository(this);
            DatevExportJournal = new SupabaseDatevExportJournalRepository(this);
            DatevUebertragung = new SupabaseDatevUebertragungRepository(this);
            MahnVorbereitungen = new SupabaseMahnVorbereitungRepository(this);
            BankAutopilotAblage = new SupabaseBankAutopilotAblageRepository(this);
            OssAudit = new SupabaseOssAuditRepository(this);
            OssLedger = new SupabaseOssLedgerRepository(this);
            OssMeldung = new SupabaseOssMeldungRepository(this);
            OssKonfiguration = new SupabaseOssKonfigurationRepository(this);
            BelegKonditionen = new SupabaseBelegKonditionenRepository(this);
            Forderungsanalyse = new SupabaseForderungsanalyseRepository(this);
            Zahlungsledger = new SupabaseZahlungsledgerRepository(this);
            Anlagen = new SupabaseAnlagenRepository(this);
            EuerFestschreibung = new SupabaseEuerFestschreibungRepository(this);
            AutomaNet = new SupabaseAutomaNetRepository(this);
            Lager = new LagerRepository(this);
            LagerFotos = new SupabaseLagerFotoRepository(this);
            LagerReservierungen = new SupabaseLagerReservierungRepository(this);
            Verbrauch = new VerbrauchsRepositorySupabase(this);
            // The same object as Verbrauch, seen through a second interface. If that object does
            // not implement it, the cast throws InvalidCastException in the constructor.
            Abteilungen = (IAbteilungenRepository)Verbrauch;
            Bewertungen = new BewertungenRepository(this);
            Einstellungen = new EinstellungenRepositry(this);
            // Receives only the client, not this instance.
            Roles = new FirmaRoleRepositorySupabase(Client);
            BenutzerFirma = new BenutzerFirmaRepository(this);
            UserSessions = new UserSessionsRepositoryImpl(this);
            Firma = new FirmaRepository(this);
            Nummernkreise = new NummernkreiseRepository(this);
            TextBausteine = new TextBausteineRepositry(this);
            DokumentTextSnapshots = new DokumentTextSnapshotsRepository(this);
            Kommentare = new KommentareRepository(this);
            Logger = new LoggerRepository(this);
            EmailTemplates = new EmailTemplateRepository(this);
            EmailSendLog = new EmailSendLogRepository(this);
            EmailEmpfaengerStatus = new EmailEmpfaengerStatusRepository(this);
            EmailDrafts = new EmailDraftRepository(this);
            EmailReceived = new EmailReceivedRepository(this);
            EmailGroups = new EmailGroupRepository(this);
            EmailFolderColors = new EmailFolderColorRepository(this);
            EmailSyncState = new EmailSyncStateRepository(this);
            EmailSyncLock = new EmailSyncLockRepository(this);
            EmailPop3Abholung = new EmailPop3AbholungRepository(this);
            EmailKonten = new EmailKontenRepository(this);
            ArchiveNotes = new ArchiveNotesRepository(this);
            ArchiveFolders = new ArchiveFolderRepositorySupabase(this);
            ArchiveDocuments = new ArchiveDocumentRepositorySupabase(this);
            ProduktBilder = new ProduktBilderRepository(this);
            ArtikelKategorien = new ArtikelKategorienRepository(this);
            DokumentLinks = new DokumentLinksRepository(this);
            EmailObjektLinks = new EmailObjektLinkRepository(this);
            Hr = new HrRepositorySupabase(this);
            Kalender = new KalenderRepositorySupabase(this);
            Versand = new VersandRepositorySupabase(this);
            Maschinenverwaltung = new MaschinenverwaltungRepositorySupabase(this);
            Arbeitsberichte = new ArbeitsberichtRepositorySupabase(this);
            Eingang = new EingangRepositorySupabase(this);
            Fall = new FallRepositorySupabase(this);
            BelegZustand = new BelegZustandRepositorySupabase(this);
            Auftragsabschluss = new AuftragsabschlussRepositorySupabase(this);
            Lieferanten = new LieferantenRepositorySupabase(this);
            EinkaufBestellungen = new EinkaufBestellungRepositorySupabase(this);
            DokumentAutomatisierungen = new DokumentAutomatisierungRepositorySupabase(this);
            Mahnwesen = new MahnwesenRepositorySupabase(this);
            UStVA = new UStVARepositorySupabase(this);
            EuerFormular = new SupabaseEuerFormularRepository(this);
            UStJahrFormular = new SupabaseUStJahrFormularRepository(this);
            DfvFormular = new SupabaseDfvFormularRepository(this);
            Bankabstimmung = new BankabstimmungRepositorySupabase(this);
            PartnerVerknuepfungRepo = new PartnerVerknuepfungRepositorySupabase(this);
            PartnerFreigabeRepo = new PartnerFreigabeRepositorySupabase(this);
            PartnerAuditLogRepo = new PartnerAuditLogRepositorySupabase(this);
            BankdatenQr = new BankdatenQrRepositorySupabase(this);
            PaypalKonten = new PaypalKontenRepositorySupabase(this);
            PaypalInvoiceLinks = new PaypalInvoiceLinksRepositorySupabase(this);
            FirmaBankverbindungen = new FirmaBankverbindungRepositorySupabase(this);
            MitarbeiterAuswertung = new MitarbeiterAuswertungRepositorySupabase(this);
            Kontierung = new KontierungRepositorySupabase(this);
            EbayZentrale = new SupabaseEbayZentraleRepository(this);
            EbayListing = new SupabaseEbayListingRepository(this);
            BelegGestaltung = new SupabaseBelegGestaltungRepository(this);
            EmailMassenversand = new SupabaseEmailMassenversandRepository(this);
            Produktlisten = new SupabaseProduktlistenRepository(this);
            Aenderungsprotokoll = new SupabaseAenderungsprotokollRepository(this);
            Vertraege = new SupabaseVertraegeRepository(this);
            GutschriftBezuege = new SupabaseGutschriftBezugRepository(this);
            Zahlungsarten = new SupabaseZahlungsartenRepository(this);
            BelegAnforderungen = new SupabaseBelegAnforderungRepository(this);
            KommentarErwaehnungen = new SupabaseKommentarErwaehnungenRepository(this);
            TeamChat = new SupabaseChatRepository(this);
            Kontenplan = new SupabaseKontenplanRepository(this);
            Steuerberater = new SupabaseSteuerberaterRepository(this);
            // Ohne Supabase-Klasse: die Platzhalter, die der Code dafür hält.
            ModuleFieldSettings = new NoOpModuleFieldSettingsRepository();
            // Like ModuleFieldSettings, a placeholder object instead of null, so callers of these
            // two properties always get an instance.
            ModuleRecordCustomValues = new NoOpModuleRecordCustomValuesRepository();
        }

        /// <summary>
        /// Raised only at the end of WaehleFirmaAsync. The property setters and SignOutAsync do not
        /// raise it.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Der Supabase-Client; alle Tabellenzugriffe laufen über ihn.</summary>
        public BribeRioSupabaseClient Client { get; }

        /// <summary>Die URL, mit der der Client gebaut wurde.</summary>
        public string SupabaseBasisUrl { get; }

        /// <summary>Die Gotrue-Sitzung des angemeldeten Benutzers; null ohne Anmeldung.</summary>
        public Supabase.Gotrue.Session? Session { get; private set; }

        public Firma? FirmenModel
        {
            // Plain get and set under the context lock; setting the value here notifies no
            // listeners.
            get { lock (_kontextSync) return _firmenModel; }
            set { lock (_kontextSync) _firmenModel = value; }
        }
        public BenutzerFirma? CurrentBenutzerFirma
        {
            get { lock (_kontextSync) return _currentBenutzerFirma; }
            set { lock (_kontextSync) _currentBenutzerFirma = value; }
        }
        /// <summary>
        /// Replaced with a new collection on company selection and on sign-out rather than cleared
        /// in place, so bound views must read the property again.
        /// </summary>
        public ObservableCollection<BenutzerFirma> BenutzerFirmaModelsAll { get; set; } = new ObservableCollection<BenutzerFirma>();
        /// <summary>
        /// Starts as a settings object flagged as a placeholder; nothing in this class replaces it.
        /// </summary>
        public Firma_EinstellungenModel EinstellungenModel { get; set; } = new Firma_EinstellungenModel
        {
            AppConfig = { IstPlatzhalter = true }
        };

        // Repositories
        public IKundenRepository Kunden { get; }
        public IProdukteRepository Produkte { get; }
        public IEbayAuthTokenRepository EbayAuthTokens { get; }
        public IEbayImportRepository EbayImport { get; }
        public IDokumenteRepository Dokumente { get; }
        public SqlRepository.IStatistikAuswertungRepository StatistikAuswertung { get; }
        public IKundenKennzahlRepository KundenKennzahlen { get; }
        public IModulAnsichtenRepository ModulAnsichten { get; }
        public SqlRepository.IStatistikBackfillService StatistikBackfill { get; }
        public IRechnungeingangsBuchRepository RechnungeingangsBuch { get; }
        public SqlRepository.IDatevProfilRepository DatevProfil { get; }
        public SqlRepository.IDatevExportJournalRepository DatevExportJournal { get; }
        public SqlRepository.IDatevUebertragungRepository DatevUebertragung { get; }
        public SqlRepository.IMahnVorbereitungRepository MahnVorbereitungen { get; }
        public IBankAutopilotAblageRepository BankAutopilotAblage { get; }
        public SqlRepository.IOssAuditRepository OssAudit { get; }
        public SqlRepository.IOssLedgerRepository OssLedger { get; }
        public SqlRepository.IOssMeldungRepository OssMeldung { get; }
        public SqlRepository.IOssKonfigurationRepository OssKonfiguration { get; }
        public SqlRepository.IBelegKonditionenRepository BelegKonditionen { get; }
        public SqlRepository.IForderungsanalyseRepository Forderungsanalyse { get; }
        public SqlRepository.IZahlungsledgerRepository Zahlungsledger { get; }
        public SqlRepository.IZahlungsledgerSchreiber ZahlungsledgerSchreiber { get; }
        public SqlRepository.IAnlagenRepository Anlagen { get; }
        public SqlRepository.IEuerFestschreibungRepository EuerFestschreibung { get; }
        public SqlRepository.IAutomaNetRepository AutomaNet { get; }
        public ILagerRepository Lager { get; }
        public ILagerFotoRepository LagerFotos { get; }
        public ILagerReservierungRepository LagerReservierungen { get; }
        public IVerbrauchsRepository Verbrauch { get; }
        public IBewertungenRepository Bewertungen { get; }
        public IEinstellungenRepository Einstellungen { get; }
        public IFirmaRoleRepository Roles { get; }
        public IBenutzerFirmaRepository BenutzerFirma { get; }
        public IUserSessionsRepository UserSessions { get; }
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
        public IProduktBilderRepositry ProduktBilder { get; }
        public IArtikelKategorienRepository ArtikelKategorien { get; }
        public IDokumentLinksRepository DokumentLinks { get; }
        public IEmailObjektLinkRepository EmailObjektLinks { get; }
        public IHrRepository Hr { get; }
        public IKalenderRepository Kalender { get; }
        public IVersandRepository Versand { get; }
        public IMaschinenverwaltungRepository Maschinenverwaltung { get; }
        public IArbeitsberichtRepository Arbeitsberichte { get; }
        public IEingangRepository Eingang { get; }
        public IFallRepository Fall { get; }
        public IBelegZustandRepository BelegZustand { get; }
        public IAuftragsabschlussRepository Auftragsabschluss { get; }
        public ILieferantenRepository Lieferanten { get; }
        public IEinkaufBestellungRepository EinkaufBestellungen { get; }
        public IDokumentAutomatisierungRepository DokumentAutomatisierungen { get; }
        public IMahnwesenRepository Mahnwesen { get; }
        public IUStVARepository UStVA { get; }
        public IEuerFormularRepository EuerFormular { get; }
        public IUStJahrFormularRepository UStJahrFormular { get; }
        public IDfvFormularRepository DfvFormular { get; }
        public IBankabstimmungRepository Bankabstimmung { get; }
        public IPartnerVerknuepfungRepository PartnerVerknuepfungRepo { get; }
        public IPartnerFreigabeRepository PartnerFreigabeRepo { get; }
        public IPartnerAuditLogRepository PartnerAuditLogRepo { get; }
        public IBankdatenQrRepository BankdatenQr { get; }
        public IPaypalKontenRepository PaypalKonten { get; }
        public IPaypalInvoiceLinksRepository PaypalInvoiceLinks { get; }
        public IFirmaBankverbindungRepository FirmaBankverbindungen { get; }
        public IMitarbeiterAuswertungRepository MitarbeiterAuswertung { get; }
        public IKontierungRepository Kontierung { get; }
        public IModuleFieldSettingsRepository ModuleFieldSettings { get; }
        public IModuleRecordCustomValuesRepository ModuleRecordCustomValues { get; }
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
        public SqlRepository.IKontenplanRepository Kontenplan { get; }
        public Steuerberater.ISteuerberaterRepository Steuerberater { get; }
        public IAbteilungenRepository Abteilungen { get; }

        // Ohne Supabase-Klasse und ohne Platzhalter im Code: bleiben null.
        public SqlRepository.IStatistikPositionRepository StatistikPosition { get; }
        public SqlRepository.IAnalyseKiAbfrageRepository AnalyseKiAbfragen { get; }
        public SqlRepository.IAnalyseKiSqlAbfrageRepository AnalyseKiSqlAbfragen { get; }
        public IBackupPlanRepository BackupPlan { get; }
        public IBeispieldatenProtokollRepository BeispieldatenProtokoll { get; }
        public SqlRepository.IBelegAnhangRepository BelegAnhaenge { get; }
        public SqlRepository.ILvRepository Lv { get; }
        public IWerkstattRepository Werkstatt { get; }

        /// <summary>
        /// Zählt wie BenutzerImpactService die Datensätze des Benutzers in den fünf Standardmodulen
        /// der aktuellen Firma; ein fehlschlagendes Modul fällt aus, die anderen werden gezählt.
        /// </summary>
        public async Task<List<BenutzerImpactCount>> GetBenutzerImpactCountsAsync(Guid userId)
        {
            // A valid session and a loaded company are needed before any counting; either check
            // throws InvalidOperationException.
            await EnsureSessionValidAsync();
            var firmaId = GetFirmaIdOrThrow().ToString();
            var result = new List<BenutzerImpactCount>();

            // Local helper that counts the rows of the table mapped to T for this user in the
            // current company. The user column is a parameter because the tables spell it
            // differently: User_Id for documents, user_id elsewhere. A PostgrestException drops
            // only that module.
            async Task ZaehleAsync<T>(string modul, string userSpalte) where T : BaseModel, new()
            {
                try
                {
                    // CountType.Exact asks the server for an exact row count rather than an
                    // estimate.
                    var anzahl = await Client.From<T>()
                        .Filter(userSpalte, Operator.Equals, userId.ToString())
                        .Filter("firma_id", Operator.Equals, firmaId)
                        .Count(CountType.Exact);
                    // Modules with zero rows are left out. An empty list therefore means either no
                    // records in any module or that every query failed.
                    if (anzahl > 0)
                        result.Add(new BenutzerImpactCount { Modul = modul, Anzahl = anzahl });
                }
                catch (PostgrestException)
                {
                }
            }

            // The counts run one after another, and the result list keeps this order.
            await ZaehleAsync<Dokument>("Dokumente", "User_Id");
            await ZaehleAsync<Kunde>("Kunden", "user_id");
            await ZaehleAsync<Produkt>("Produkte", "user_id");
            await ZaehleAsync<SharedModels.Kalender.KalenderTermin>("Termine", "user_id");
            await ZaehleAsync<Lagerbewegung>("Lagerbewegungen", "user_id");
            return result;
        }

        // -------------------- Sitzung --------------------

        /// <summary>
        /// Prüft, dass eine Gotrue-Sitzung besteht und nicht abgelaufen ist. Mit pruefeProfil muss
        /// ein geladenes Benutzerprofil zudem aktiv sein.
        /// </summary>
        public Task EnsureSessionValidAsync(bool pruefeProfil = true, CancellationToken ct = default)
        {
            // Cancellation is checked first, so a cancelled token wins over a missing session.
            ct.ThrowIfCancellationRequested();
            var session = Session;
            // A null session and a session without a user id both count as not signed in.
            if (session?.User?.Id is null)
                throw new InvalidOperationException("Keine gültige Anmeldung. Bitte erneut anmelden.");
            // Expiry is checked only when ExpiresIn is positive; a session with zero or negative
            // ExpiresIn is not treated as expired here.
            if (session.ExpiresIn > 0 && session.GetExpiresAtUtc() <= DateTimeOffset.UtcNow)
                throw new InvalidOperationException("Die Anmeldung ist abgelaufen. Bitte erneut anmelden.");
            // Only an explicitly inactive profile fails; with no profile loaded (null) the check
            // passes.
            if (pruefeProfil && CurrentBenutzerFirma is { Aktiv: false })
                throw new InvalidOperationException(Deaktiviert);
            // Returns a completed task, and every failure above is thrown straight from the call
            // rather than as a faulted task.
            return Task.CompletedTask;
        }

        /// <summary>
        /// This overload always includes the profile check.
        /// </summary>
        public Task EnsureSessionValidAsync(CancellationToken cancellationToken)
            => EnsureSessionValidAsync(true, cancellationToken);

        /// <summary>
        /// Führt den Aufruf mit gültiger Sitzung aus. Bei Netzwerkverlust wird er an CloudVerbindung
        /// gemeldet und nach der Wiederverbindung bis zu MaxVersuche Mal wiederholt.
        /// </summary>
        public async Task<T> WithAutoRetryAsync<T>(Func<Task<T>> aktion, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(aktion);
            // The loop has no end condition; it ends only by returning a result or by an exception
            // that the filter below does not catch.
            for (var versuch = 1; ; versuch++)
            {
                // The session is checked again before each attempt, so a session that expires
                // while waiting ends the retries with InvalidOperationException.
                await EnsureSessionValidAsync(ct);
                try
                {
                    // Every exception is reported to CloudVerbindung first, because that call is
                    // the left operand of the filter. It is caught only when reported as a network
                    // error and fewer than MaxVersuche attempts have run. With MaxVersuche 3,
                    // attempts 1 and 2 can wait and retry, and the error of attempt 3 propagates.
                    var ergebnis = await aktion();
                    CloudVerbindung.MeldeErfolg();
                    return ergebnis;
                }
                catch (Exception ex) when (CloudVerbindung.MeldeNetzwerkFehler(ex) && versuch < MaxVersuche)
                {
                    // Waits up to 30 seconds for the connection and honours ct; when the wait
                    // returns, the loop runs the next attempt.
                    await CloudVerbindung.WarteAufVerbindungAsync(TimeSpan.FromSeconds(30), ct);
                }
            }
        }

        public Task WithAutoRetryAsync(Func<Task> aktion, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(aktion);
            // Wraps the void action as one returning true, so both overloads share one retry loop.
            return WithAutoRetryAsync(async () => { await aktion(); return true; }, ct);
        }

        // -------------------- Anmeldung, Firmenwahl, Abmeldung --------------------

        /// <summary>
        /// Meldet den Benutzer bei Gotrue an und wählt seine Firma wie DatabaseSqlServer lokal:
        /// bestehende Mitgliedschaft (die gewünschte, sonst die mit der kleinsten firma_id), sonst
        /// eine offene Einladung auf seine E-Mail, sonst eine neue eigene Firma als Hauptbesitzer.
        /// </summary>
        public async Task SignInAsync(string email, string passwort, int? firmaId = null)
        {
            // Only the e-mail is checked here; the password goes to Gotrue unchecked.
            if (string.IsNullOrWhiteSpace(email)) throw new InvalidOperationException("E-Mail ist leer.");

            var session = await Client.Auth.SignIn(email, passwort);
            // The user id must parse as a Guid, because company selection uses it as one in every
            // filter and insert.
            if (session?.User?.Id is null || !Guid.TryParse(session.User.Id, out _))
                throw new InvalidOperationException("Anmeldung fehlgeschlagen.");
            // Stored before WaehleFirmaAsync, which reads it; if selection throws, the session
            // stays set.
            Session = session;

            await WaehleFirmaAsync(firmaId);
        }

        /// <summary>
        /// Firmenwahl des angemeldeten Benutzers; lädt Firma, Benutzerfirma und alle Benutzer der Firma.
        /// </summary>
        public async Task WaehleFirmaAsync(int? firmaId = null)
        {
            // The profile check is skipped because this method loads the profile itself; otherwise
            // an inactive profile loaded earlier would block selection.
            await EnsureSessionValidAsync(pruefeProfil: false);
            // Session and user id are non-null after the check above, and only SignInAsync sets a
            // session, after checking that the id parses as a Guid.
            var userGuid = Guid.Parse(Session!.User!.Id!);
            // A missing e-mail becomes empty, which skips the invitation lookup below.
            var email = Session.User.Email ?? string.Empty;

            // 1) Firma-Zuordnung per user_id
            var mitgliedschaften = (await Client.From<BenutzerFirma>()
                .Filter("user_id", Operator.Equals, userGuid.ToString())
                .Order("firma_id", Ordering.Ascending)
                .Get()).Models;
            // The requested company is used only if the user is a member of it; otherwise the
            // ascending order makes the lowest firma_id win. With memberships 4 and 9, a request
            // for 9 gives 9, a request for 12 gives 4, and no request gives 4.
            int? firma_id = firmaId is int gewuenscht && mitgliedschaften.Any(m => m.Firma_Id == gewuenscht)
                ? gewuenscht
                : mitgliedschaften.FirstOrDefault()?.Firma_Id;

            // 2) Offene Einladung: Eintrag mit Benutzername/E-Mail, aber ohne user_id (NULL oder leere GUID).
            if (firma_id is null && email.Length > 0)
            {
                // Matches rows whose user_id is NULL or the empty Guid and whose Benutzername or
                // Email equals the sign-in address. The two Or groups must both hold, and with
                // several matches the lowest id wins.
                var offen = (await Client.From<BenutzerFirma>()
                    .Select("id,firma_id")
                    .Or(new List<IPostgrestQueryFilter>
                    {
                        new QueryFilter("user_id", Operator.Is, "null"),
                        new QueryFilter("user_id", Operator.Equals, Guid.Empty.ToString())
                    })
                    .Or(new List<IPostgrestQueryFilter>
                    {
                        new QueryFilter("Benutzername", Operator.Equals, email),
                        new QueryFilter("Email", Operator.Equals, email)
                    })
                    .Order("id", Ordering.Ascending)
                    .Limit(1)
                    .Get()).Model;
                if (offen is not null)
                {
                    firma_id = offen.Firma_Id;
                    // Claims the invitation by writing the user id and setting it active, so later
                    // sign-ins find it in step 1.
                    await Client.From<BenutzerFirma>()
                        .Where(x => x.Id == offen.Id)
                        .Set(x => x.User_Id, userGuid)
                        .Set(x => x.Aktiv, true)
                        .Update();
                }
            }

            // 3) Weder Mitgliedschaft noch Einladung: eigene Firma mit dem Benutzer als Hauptbesitzer.
            if (firma_id is null)
            {
                // The insert's returned row is needed for the generated company id, and its
                // User_Id is the signing-in user.
                var neueFirma = (await Client.From<Firma>()
                    .Insert(new Firma { Name = "Default Firma", User_Id = userGuid })).Model
                    ?? throw new InvalidOperationException("Die Default-Firma konnte nicht angelegt werden.");
                firma_id = neueFirma.Id;
                // Owner membership with an empty licence key and a licence end one year from now.
                // Aktiv is true, so the active check below passes.
                await Client.From<BenutzerFirma>().Insert(new BenutzerFirma
                {
                    Created_At = DateTime.UtcNow,
                    User_Id = userGuid,
                    Firma_Id = neueFirma.Id,
                    Rolle = "Hauptbesitzer",
                    Aktiv = true,
                    Eingeladen_Am = DateTime.UtcNow,
                    Benutzername = email,
                    Email = email,
                    Lizenzkey = string.Empty,
                    LizenzEndetAm = DateTime.UtcNow.AddYears(1),
                    Notiz = "Supabase Bootstrap (Hauptbesitzer)"
                });
            }

            // 4) Firma, Benutzerfirma und alle Benutzer der Firma laden.
            int gewaehlteFirma = firma_id.Value;
            // Each of these loads throws if its row is missing; after an invitation claim or a new
            // company, this reloads what was just written.
            var firma = (await Client.From<Firma>().Where(x => x.Id == gewaehlteFirma).Get()).Model
                ?? throw new InvalidOperationException("Firma nicht gefunden.");
            var benutzerFirma = (await Client.From<BenutzerFirma>()
                .Where(x => x.User_Id == userGuid && x.Firma_Id == firma.Id)
                .Get()).Model
                ?? throw new InvalidOperationException("BenutzerFirma nicht gefunden.");
            // Loads every user row of the company, active or not.
            var alle = (await Client.From<BenutzerFirma>()
                .Where(x => x.Firma_Id == firma.Id)
                .Get()).Models;

            // Company and profile are set in one lock so readers never see a mixed pair. An
            // inactive profile is stored as null before the throw below.
            lock (_kontextSync)
            {
                _firmenModel = firma;
                _currentBenutzerFirma = benutzerFirma.Aktiv ? benutzerFirma : null;
            }
            // The company stays set when this throws, and no change notification is raised.
            if (!benutzerFirma.Aktiv)
                throw new InvalidOperationException(Deaktiviert);

            // Listeners are notified only after all three values are set.
            BenutzerFirmaModelsAll = new ObservableCollection<BenutzerFirma>(alle);
            OnPropertyChanged(nameof(FirmenModel));
            OnPropertyChanged(nameof(CurrentBenutzerFirma));
            OnPropertyChanged(nameof(BenutzerFirmaModelsAll));
        }

        /// <summary>
        /// Meldet bei Gotrue ab und leert Sitzung, Firma und Benutzer; danach wirft jeder
        /// firmenbezogene Aufruf, bis wieder angemeldet wird.
        /// </summary>
        public async Task SignOutAsync()
        {
            try
            {
                // The local state is cleared in finally, so a failing Gotrue sign-out still leaves
                // this instance signed out while the exception propagates.
                await Client.Auth.SignOut();
            }
            finally
            {
                Session = null;
                // Each setter takes the lock on its own; no change notifications are raised here.
                CurrentBenutzerFirma = null;
                FirmenModel = null;
                BenutzerFirmaModelsAll = new ObservableCollection<BenutzerFirma>();
            }
        }

        /// <summary>
        /// Wie DatabaseSqlServer: ohne geladene Firma (Id &lt;= 0) oder mit einer Benutzerfirma einer
        /// anderen Firma wird geworfen.
        /// </summary>
        public int GetFirmaIdOrThrow()
        {
            // Both checks read the fields under the lock, so they compare one consistent pair.
            lock (_kontextSync)
            {
                if (_firmenModel is null || _firmenModel.Id <= 0)
                    throw new InvalidOperationException("Keine gültige Firma geladen. Bitte anmelden.");

                // A missing profile passes, and only a profile of another company fails: company 7
                // loaded with a profile for company 3 throws.
                if (_currentBenutzerFirma is not null && _currentBenutzerFirma.Firma_Id != _firmenModel.Id)
                    throw new InvalidOperationException("Firmenkontext stimmt nicht mit der angemeldeten Benutzerfirma überein.");

                return _firmenModel.Id;
            }
        }

        /// <summary>
        /// Firma und Benutzer unter einem Lock, damit beide vom selben Zeitpunkt stammen.
        /// </summary>
        public PdfBatchDatabaseContextSnapshot CapturePdfBatchDatabaseSnapshot()
        {
            // Unlike GetFirmaIdOrThrow, this also requires a profile and a session user.
            lock (_kontextSync)
            {
                if (_firmenModel is null || _currentBenutzerFirma is null || Session?.User?.Id is null)
                    throw new InvalidOperationException("Für den PDF-Batch fehlt die Supabase-Anmeldung.");

                // For an absolute URL only its host is used, so an https base URL yields its host
                // name; a string that does not parse is used whole.
                var host = Uri.TryCreate(SupabaseBasisUrl, UriKind.Absolute, out var uri) ? uri.Host : SupabaseBasisUrl;
                // The batch is bound to the user id from the profile row; the Gotrue user id is
                // passed separately below.
                var userId = _currentBenutzerFirma.User_Id;
                // The company id and the profile's company id are both passed, taken from the same
                // locked pair.
                return new PdfBatchDatabaseContextSnapshot(
                    "supabase",
                    host,
                    host,
                    _firmenModel.Id,
                    _currentBenutzerFirma.Firma_Id,
                    userId,
                    Guid.Parse(Session.User.Id),
                    new PdfBatchSnapshot("supabase:" + host, _firmenModel.Id, userId));
            }
        }

        /// <summary>An genau eine Firma und einen Benutzer gebundener PDF-Batch-Kontext.</summary>
        private sealed class PdfBatchSnapshot(string remoteIdentity, int firmaId, Guid userId) : IBribeRioPdfBatchRepository
        {
            /// <summary>
            /// A fixed tag; the remote identity built in CapturePdfBatchDatabaseSnapshot starts
            /// with the same text followed by the host.
            /// </summary>
            public string ProviderTag => "supabase";
            public string RemoteIdentity { get; } = remoteIdentity;
            public int FirmaId { get; } = firmaId;
            public Guid UserId { get; } = userId;

            public void EnsureTenant(int requestedFirmaId, Guid requestedUserId)
            {
                // Both the company and the user must match exactly, otherwise
                // PdfBatchRepositoryTenantMismatchException is thrown.
                if (requestedFirmaId != FirmaId || requestedUserId != UserId)
                    throw new PdfBatchRepositoryTenantMismatchException();
            }

            /// <summary>
            /// Holds no resources, so disposing it does nothing.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
