/*
 * Counts the requests and responses of one eBay run, possibly from several threads. Plain counters
 * use Interlocked increments and volatile reads. The state of a limited research run (active,
 * throttled, budget, attempts, pause) is guarded by one lock. A caller starts a run with
 * BeginneRecherche, may cap it with BegrenzeRechercheAnfragen, then calls VersucheBrowseAnfrage
 * before each request. A 429 reported through Zaehle429 throttles the run, so later attempts are
 * refused. Kopie and KurzText read the counters for reporting.
 */
using System;
using System.Threading;

namespace BribeRio.SharedModels.Ebay
{
    /// <summary>
    /// Wie viele Anfragen der Durchgang tatsächlich an eBay gestellt hat.
    /// </summary>
    public sealed class EbayLaufMetrik
    {
        private int _suchAnfragen;
        private int _detailAnfragen;
        private int _http429;
        /// <summary>
        /// These research-run fields are read and written only while holding _rechercheSchloss.
        /// </summary>
        private bool _rechercheAktiv;
        private bool _rechercheGedrosselt;
        /// <summary>
        /// Null means the research run has no request cap.
        /// </summary>
        private int? _rechercheMaximum;
        private int _rechercheVersuche;
        /// <summary>
        /// Holds the latest pause end reported with a 429 during the research run.
        /// </summary>
        private DateTimeOffset? _recherchePauseBis;
        private readonly object _rechercheSchloss = new object();

        /// <summary>
        /// Ob ein begrenzter Recherchelauf aktiv ist.
        /// </summary>
        public bool RechercheAktiv { get { lock (_rechercheSchloss) return _rechercheAktiv; } }

        /// <summary>
        /// Ob das Anfragebudget des Recherchelaufs ausgeschöpft ist.
        /// </summary>
        public bool RechercheBudgetErschoepft
        {
            get
            {
                // Without a maximum the budget is never exhausted. With a maximum of 3, it is
                // exhausted once 3 attempts have been reserved.
                lock (_rechercheSchloss)
                    return _rechercheMaximum is { } maximum && _rechercheVersuche >= maximum;
            }
        }

        public DateTimeOffset? RecherchePauseBis { get { lock (_rechercheSchloss) return _recherchePauseBis; } }

        /// <summary>
        /// Beginnt einen Recherchelauf und setzt Drosselung, Budget, Versuche und Pause zurück.
        /// </summary>
        public void BeginneRecherche()
        {
            // Clearing the throttle flag here is the only way shown to lift a throttle set by
            // Zaehle429.
            lock (_rechercheSchloss)
            {
                _rechercheAktiv = true;
                _rechercheGedrosselt = false;
                _rechercheMaximum = null;
                _rechercheVersuche = 0;
                _recherchePauseBis = null;
            }
        }

        /// <summary>
        /// Begrenzt die Anzahl der Anfragen im Recherchelauf.
        /// </summary>
        public void BegrenzeRechercheAnfragen(int maximum)
        {
            // A negative value is clamped to 0. That refuses every attempt in the current research
            // run.
            lock (_rechercheSchloss)
                _rechercheMaximum = Math.Max(0, maximum);
        }

        /// <summary>
        /// Reserviert eine Browse-Anfrage und zählt sie. False bedeutet: Der Recherchelauf ist gedrosselt
        /// oder sein Budget ist erschöpft.
        /// </summary>
        public bool VersucheBrowseAnfrage(bool detail, bool wiederholung)
        {
            lock (_rechercheSchloss)
            {
                // Outside a research run there is no limit: the request is always counted and true
                // is returned.
                if (_rechercheAktiv)
                {
                    // With a maximum of 2, the third call returns false. A refused call increments
                    // neither the attempt count nor any request counter.
                    if (_rechercheGedrosselt
                        || (_rechercheMaximum is { } maximum && _rechercheVersuche >= maximum))
                        return false;
                    _rechercheVersuche++;
                }

                // Counting happens inside the lock, so a reservation and its count cannot be
                // separated by another thread's check.
                if (detail) ZaehleDetailAnfrage(); else ZaehleSuchAnfrage();
                if (wiederholung) ZaehleWiederholung();
                return true;
            }
        }

        /// <summary>Such-Anfragen (Browse-Seiten).</summary>
        public int SuchAnfragen => Thread.VolatileRead(ref _suchAnfragen);

        /// <summary>Detail-Anfragen für einzelne Artikel.</summary>
        public int DetailAnfragen => Thread.VolatileRead(ref _detailAnfragen);

        /// <summary>Wiederholte Anfragen.</summary>
        public int Wiederholungen => Thread.VolatileRead(ref _wiederholungen);

        /// <summary>HTTP-Antworten 429.</summary>
        public int Http429 => Thread.VolatileRead(ref _http429);
        private int _wiederholungen;
        private int _http5xx;

        public int Http5xx => Thread.VolatileRead(ref _http5xx);
        private int _angeboteEmpfangen;
        private int _angeboteAngereichert;
        private int _angeboteVerworfen;

        public int AngeboteEmpfangen => Thread.VolatileRead(ref _angeboteEmpfangen);
        public int AngeboteAngereichert => Thread.VolatileRead(ref _angeboteAngereichert);
        public int AngeboteVerworfen => Thread.VolatileRead(ref _angeboteVerworfen);

        /// <summary>
        /// Retries are not added here. Through VersucheBrowseAnfrage, a retry is also counted as a
        /// search or detail request.
        /// </summary>
        public int ApiAnfragen => SuchAnfragen + DetailAnfragen;

        public void ZaehleSuchAnfrage() => Interlocked.Increment(ref _suchAnfragen);
        public void ZaehleDetailAnfrage() => Interlocked.Increment(ref _detailAnfragen);
        public void ZaehleWiederholung() => Interlocked.Increment(ref _wiederholungen);

        /// <summary>Zählt eine HTTP-429-Antwort. Im Recherchelauf wird gedrosselt und die
        /// späteste bekannte Pause gemerkt.</summary>
        public void Zaehle429(DateTimeOffset? pauseBis = null)
        {
            lock (_rechercheSchloss)
            {
                // The 429 total is counted even when no research run is active. Only throttling
                // and the pause depend on a run.
                Interlocked.Increment(ref _http429);
                if (!_rechercheAktiv) return;
                _rechercheGedrosselt = true;
                // Only a later pause replaces the stored one. Pauses until 10:05 and then 10:02
                // leave 10:05.
                if (pauseBis is { } neuePause
                    && (_recherchePauseBis == null || neuePause > _recherchePauseBis.Value))
                    _recherchePauseBis = neuePause;
            }
        }
        public void Zaehle5xx() => Interlocked.Increment(ref _http5xx);
        /// <summary>
        /// Adds the whole batch size at once rather than incrementing per offer.
        /// </summary>
        public void ZaehleAngebote(int anzahl) => Interlocked.Add(ref _angeboteEmpfangen, anzahl);
        public void ZaehleAnreicherung() => Interlocked.Increment(ref _angeboteAngereichert);
        public void ZaehleVerworfenesAngebot() => Interlocked.Increment(ref _angeboteVerworfen);

        public EbayLaufMetrik Kopie()
        {
            // Each counter is copied by its own volatile read, so counts made by other threads
            // during the copy may be partly included. The research state is copied under the lock
            // as one consistent set.
            var kopie = new EbayLaufMetrik
            {
                _suchAnfragen = SuchAnfragen,
                _detailAnfragen = DetailAnfragen,
                _wiederholungen = Wiederholungen,
                _http429 = Http429,
                _http5xx = Http5xx,
                _angeboteEmpfangen = AngeboteEmpfangen,
                _angeboteAngereichert = AngeboteAngereichert,
                _angeboteVerworfen = AngeboteVerworfen,
            };
            lock (_rechercheSchloss)
            {
                kopie._rechercheAktiv = _rechercheAktiv;
                kopie._rechercheGedrosselt = _rechercheGedrosselt;
                kopie._rechercheMaximum = _rechercheMaximum;
                kopie._rechercheVersuche = _rechercheVersuche;
                kopie._recherchePauseBis = _recherchePauseBis;
            }
            return kopie;
        }

        public string KurzText
        {
            get
            {
                // For example, "12 API-Aufrufe (10 Suche, 2 Detail), 1× gedrosselt". Zero-valued
                // optional counters are left out.
                var text = $"{ApiAnfragen} API-Aufrufe ({SuchAnfragen} Suche, {DetailAnfragen} Detail)";
                if (Wiederholungen > 0) text += $", {Wiederholungen} Wiederholungen";
                if (Http429 > 0) text += $", {Http429}× gedrosselt";
                if (Http5xx > 0) text += $", {Http5xx}× Serverfehler";
                if (AngeboteAngereichert > 0) text += $", {AngeboteAngereichert} angereichert";
                if (AngeboteVerworfen > 0) text += $", {AngeboteVerworfen} Angebote unlesbar";
                return text;
            }
        }
    }
}
