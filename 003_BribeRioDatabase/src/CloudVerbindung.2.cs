using System.Net.Http;
using System.Net.NetworkInformation;

namespace BribeRio.Database;

/// <summary>
/// Gemeinsamer, prozessweiter Zustand der Cloud-Verbindung.
///
/// Netzwerkfehler von Datenbank-Operationen werden hier gemeldet, sodass „Cloud nicht
/// erreichbar" ein einziger Zustand ist.
///
/// Wiederhergestellt wird, sobald eine Operation wieder klappt. Solange „unterbrochen"
/// steht, pingt ein Hintergrundauftrag die Cloud im <see cref="PruefIntervall"/>-Takt und
/// meldet „wiederhergestellt", sobald sie wieder erreichbar ist.
/// </summary>
public static class CloudVerbindung
{
    private static readonly object _gate = new();

    private static string? _pingUrl;
    private static bool _istUnterbrochen;
    /// <summary>
    /// Stored as int, not bool, so Interlocked can guard against a second monitoring loop (0 =
    /// idle, 1 = running).
    /// </summary>
    private static int _ueberwachungLaeuft;

    /// <summary>
    /// Abstand zwischen zwei Pings, solange die Verbindung unterbrochen ist
    /// (Standard: 3 Sekunden). Einstellbar, damit Tests das Intervall verkürzen können.
    /// </summary>
    public static TimeSpan PruefIntervall { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Wird nur beim Übergang von erreichbar → nicht erreichbar gefeuert, nicht bei jedem
    /// einzelnen fehlschlagenden Aufruf.
    /// </summary>
    public static event Action? Unterbrochen;

    /// <summary>
    /// Wird gefeuert, sobald eine Operation (oder der Ping) wieder Erfolg hat, nachdem
    /// <see cref="Unterbrochen"/> gefeuert wurde.
    /// </summary>
    public static event Action? Wiederhergestellt;

    public static bool IstUnterbrochen
    {
        get { lock (_gate) return _istUnterbrochen; }
    }

    /// <summary>
    /// Nur für Tests: ersetzt den HTTP-Ping, damit „wird wiederhergestellt" ohne echten
    /// Netzwerkverkehr prüfbar ist. Produktiv null → Ping aus der konfigurierten URL.
    /// </summary>
    public static Func<CancellationToken, Task<bool>>? PingFunktionOverride { get; set; }

    /// <summary>
    /// Setzt die Ping-URL. Ohne Aufruf (z. B. in Tests) fällt der Ping auf die
    /// reine Erreichbarkeit der Netzwerkschnittstelle zurück.
    /// </summary>
    public static void KonfigurierePing(string? supabaseUrl)
    {
        // A trailing slash is removed so that appending "/auth/v1/health" never produces a double
        // slash.
        lock (_gate) _pingUrl = string.IsNullOrWhiteSpace(supabaseUrl) ? null : supabaseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Echte Netzwerkfehler – Verbindung abgelehnt/zurückgesetzt, DNS nicht auflösbar,
    /// Zeitüberschreitung. Eine Serverantwort mit Fehlerstatus zählt nicht als Ausfall.
    /// </summary>
    public static bool IstNetzwerkFehler(Exception ex)
    {
        // Exception-Ketten können in pathologischen Fällen zyklisch sein; ein hartes
        // Tiefenlimit hält die Prüfung robust.
        var tiefe = 0;
        // The depth limit stops after 16 levels. Anything deeper is reported as not a network
        // error.
        while (ex is not null && tiefe++ < 16)
        {
            if (ex is AggregateException agg)
            {
                foreach (var innen in agg.InnerExceptions)
                    if (IstNetzwerkFehler(innen)) return true;
                // An AggregateException is decided only by its inner exceptions; the rest of the
                // chain after it is not examined.
                return false;
            }

            if (ex is System.Net.Sockets.SocketException
                or System.Net.WebException
                or System.Net.WebSockets.WebSocketException
                or HttpIOException)
            {
                return true;
            }

            if (ex is HttpRequestException hre)
            {
                // StatusCode gesetzt: der Server hat geantwortet.
                if (hre.StatusCode is null) return true;
            }

            if (ex is IOException io && io.InnerException is System.Net.Sockets.SocketException)
                return true;

            // Zeitüberschreitung von HttpClient: ein Ausfall, kein abgebrochener Vorgang.
            if (ex is OperationCanceledException && ex.InnerException is TimeoutException)
                return true;

            ex = ex.InnerException;
        }

        return false;
    }

    /// <summary>
    /// Prüft, ob es ein Netzwerkfehler ist, und meldet ihn in diesem Fall zentral.
    /// Gibt true zurück, wenn es einer war.
    /// </summary>
    public static bool MeldeNetzwerkFehler(Exception ex)
    {
        if (!IstNetzwerkFehler(ex)) return false;

        var feuern = false;
        lock (_gate)
        {
            if (!_istUnterbrochen)
            {
                _istUnterbrochen = true;
                feuern = true;
            }
        }

        // Events are raised outside the lock, so handlers may call back into this class without
        // deadlocking.
        if (feuern) Unterbrochen?.Invoke();
        // Monitoring is started on every reported network error. The Interlocked guard keeps this
        // to a single loop.
        StarteUeberwachung();
        return true;
    }

    /// <summary>Eine Operation war am Netz erfolgreich → Verbindung gilt als wiederhergestellt.</summary>
    public static void MeldeErfolg()
    {
        var feuern = false;
        lock (_gate)
        {
            if (_istUnterbrochen)
            {
                _istUnterbrochen = false;
                feuern = true;
            }
        }

        if (feuern) Wiederhergestellt?.Invoke();
    }

    /// <summary>
    /// Wartet bis zu <paramref name="timeout"/> darauf, dass die Verbindung als wiederhergestellt
    /// gemeldet wird, und wartet dazu auf das Ereignis <see cref="Wiederhergestellt"/>.
    /// </summary>
    public static async Task<bool> WarteAufVerbindungAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        if (!IstUnterbrochen)
            return true;

        StarteUeberwachung();

        var fertig = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Melde() => fertig.TrySetResult(true);

        Wiederhergestellt += Melde;
        try
        {
            // Nach dem Abonnieren erneut prüfen: zwischen der letzten Abfrage und dem
            // Abonnement könnte die Verbindung bereits zurückgemeldet worden sein.
            if (!IstUnterbrochen)
                return true;

            // Cancelling ct makes Task.Delay complete as cancelled. ThrowIfCancellationRequested
            // then turns that into an exception instead of a false result.
            var gewinner = await Task.WhenAny(fertig.Task, Task.Delay(timeout, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // If the timeout wins, state is checked once more, because recovery may have been
            // reported by a path that raced the event.
            return gewinner == fertig.Task || !IstUnterbrochen;
        }
        finally
        {
            Wiederhergestellt -= Melde;
        }
    }

    /// <summary>Nur für Tests: setzt den gesamten Zustand auf die Ausgangswerte zurück.</summary>
    public static void SetzeZurueckFuerTests()
    {
        lock (_gate)
        {
            _istUnterbrochen = false;
            _pingUrl = null;
        }

        PingFunktionOverride = null;
        PruefIntervall = TimeSpan.FromSeconds(3);
    }

    /// <summary>
    /// Hintergrundprüfung, solange unterbrochen: pingt im <see cref="PruefIntervall"/>-Takt,
    /// meldet Erfolg (und damit <see cref="Wiederhergestellt"/>), sobald die Cloud wieder
    /// erreichbar ist.
    /// </summary>
    private static void StarteUeberwachung()
    {
        // Only the caller that switches the flag from 0 to 1 starts a loop. All later callers
        // return immediately.
        if (Interlocked.CompareExchange(ref _ueberwachungLaeuft, 1, 0) != 0)
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                // The loop also ends without a ping once a normal operation reports success
                // through MeldeErfolg.
                while (IstUnterbrochen)
                {
                    try
                    {
                        // Pings pass no cancellation token, so only the 4-second HttpClient
                        // timeout bounds each attempt.
                        if (await PingAsync(CancellationToken.None).ConfigureAwait(false))
                        {
                            MeldeErfolg();
                            return;
                        }
                    }
                    catch
                    {
                        // Prüfung selbst fehlgeschlagen (z. B. DNS gerade weg) → das
                        // Ergebnis ist „nicht erreichbar", kein Crash des Hintergrundauftrags.
                    }

                    await Task.Delay(PruefIntervall).ConfigureAwait(false);
                }
            }
            finally
            {
                // The flag is released before the state is checked again. An interruption reported
                // in between would otherwise find the flag set and never start a loop.
                Interlocked.Exchange(ref _ueberwachungLaeuft, 0);

                // Eine in diesem Moment gemeldete Unterbrechung startet die Überwachung neu.
                if (IstUnterbrochen)
                    StarteUeberwachung();
            }
        });
    }

    private static readonly HttpClient _pingClient = new() { Timeout = TimeSpan.FromSeconds(4) };

    private static async Task<bool> PingAsync(CancellationToken ct)
    {
        var ueberschreibung = PingFunktionOverride;
        if (ueberschreibung is not null)
            return await ueberschreibung(ct).ConfigureAwait(false);

        string? url;
        lock (_gate) url = _pingUrl;

        if (url is null)
            return NetworkInterface.GetIsNetworkAvailable();

        try
        {
            using var anfrage = new HttpRequestMessage(HttpMethod.Get, url + "/auth/v1/health");

            // ResponseHeadersRead ends the wait once headers arrive, and the body is never read.
            using var antwort = await _pingClient
                .SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            // Ein Status (auch 401/403/500) zählt als Erreichbarkeit – der Server hat
            // geantwortet. Nicht erreichbar ist erst ein echter Netzwerkfehler.
            return true;
        }
        catch
        {
            return false;
        }
    }
}
