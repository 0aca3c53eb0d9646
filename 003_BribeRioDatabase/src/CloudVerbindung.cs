using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace BribeRio.Database
{
    /// <summary>
    /// Zentrale Verbindungsüberwachung für den Supabase-Datenbankzugriff (Widerstandsfähigkeit bei Netzwerkverlust).
    /// </summary>
    /// <remarks>
    /// Nach einem gemeldeten Netzwerkfehler prüft eine Hintergrundaufgabe über einen eigenen HTTP-Client, ob die Cloud
    /// wieder erreichbar ist.
    /// </remarks>
    public static class CloudVerbindung
    {
        private static readonly object _gate = new();

        /// <summary>
        /// Eigenständiger Client für den Netz-Ping, unabhängig von den anderen Supabase-Anfragen.
        /// </summary>
        private static readonly HttpClient _pingClient = new()
        {
            Timeout = TimeSpan.FromSeconds(4)
        };
        private static string? _pingUrl;
        private static bool _istUnterbrochen;
        /// <summary>
        /// An int so Interlocked can switch it. It is 1 while a monitor task is running.
        /// </summary>
        private static int _ueberwachungLaeuft;

        /// <summary>
        /// Wird ausgelöst, sobald eine gerade ausgeführte Datenbankanfrage wegen Netzwerkverlust fehlschlägt.
        /// </summary>
        public static event Action? Unterbrochen;

        /// <summary>
        /// Wird ausgelöst, sobald sich die Cloud nach einer Unterbrechung wieder erreichen lässt.
        /// </summary>
        public static event Action? Wiederhergestellt;

        /// <summary>Gibt an, ob die Cloud als nicht erreichbar gilt.</summary>
        public static bool IstUnterbrochen
        {
            get { lock (_gate) return _istUnterbrochen; }
        }

        /// <summary>
        /// Abstand zwischen zwei Erreichbarkeitsprüfungen während einer Unterbrechung.
        /// </summary>
        public static TimeSpan PruefIntervall { get; set; } = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Ersetzt die echte Rückverbindungsprüfung für Tests. <c>null</c> oder nicht gesetzt verwendet den
        /// Gotrue-Health-Endpunkt der konfigurierten Supabase-URL.
        /// </summary>
        public static Func<CancellationToken, Task<bool>>? PingFunktionOverride { get; set; }

        /// <summary>
        /// Hinterlegt die Basis-URL für den Supabase-Gotrue-Health-Endpunkt.
        /// </summary>
        public static void KonfigurierePing(string? supabaseUrl)
        {
            lock (_gate)
            {
                // Trailing slashes are removed so that appending the health path never produces a
                // double slash.
                _pingUrl = string.IsNullOrWhiteSpace(supabaseUrl)
                    ? null
                    : supabaseUrl.TrimEnd('/');
            }
        }

        /// <summary>
        /// Prüft, ob eine Ausnahme auf einen Verlust des Netzwerks (fehlende Verbindung, serverseitigen Abbruch der Anfrage)
        /// hinweist.
        /// </summary>
        public static bool IstNetzwerkFehler(Exception? ex)
        {
            // Follows at most 16 inner exceptions. Each AggregateException branch starts its own
            // count through recursion.
            for (var tiefe = 0; ex != null && tiefe++ < 16; ex = ex.InnerException)
            {
                switch (ex)
                {
                    case AggregateException aggregat:
                        // Supabase-Anfragen wickeln Socket- oder HTTP-Fehler gelegentlich in einer AggregateException ein.
                        foreach (var einzeln in aggregat.InnerExceptions)
                        {
                            if (IstNetzwerkFehler(einzeln))
                            {
                                return true;
                            }
                        }
                        // The aggregate's result is final. A network error in none of its members
                        // means false.
                        return false;

                    case SocketException:
                    case WebException:
                    case WebSocketException:
                    case HttpIOException:
                        // Verbindung abgebrochen, abgewiesen oder DNS nicht auflösbar.
                        return true;

                    // A status code means the server answered, so this is not a network loss. The
                    // check continues with the inner exception.
                    case HttpRequestException httpEx:
                        // Ohne erreichbaren Server liegt kein HTTP-Statuscode vor.
                        if (httpEx.StatusCode == null)
                        {
                            return true;
                        }
                        break;

                    case IOException ioEx:
                        if (ioEx.InnerException is SocketException)
                        {
                            return true;
                        }
                        break;

                    // HttpClient reports its own timeout as a cancellation with an inner
                    // TimeoutException. Plain cancellation is not treated as a network error.
                    case OperationCanceledException when ex.InnerException is TimeoutException:
                        // Zeitüberschreitung der Anfrage.
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Erkennt einen Netzwerkverlust, meldet ihn und startet die Prüfung als Hintergrundaufgabe.
        /// </summary>
        /// <remarks>
        /// Während einer bereits gemeldeten Unterbrechung wird das Ereignis nicht erneut ausgelöst.
        /// </remarks>
        public static bool MeldeNetzwerkFehler(Exception? ex)
        {
            if (!IstNetzwerkFehler(ex))
            {
                return false;
            }

            var neu = false;
            lock (_gate)
            {
                if (!_istUnterbrochen)
                {
                    _istUnterbrochen = true;
                    neu = true;
                }
            }

            // Events are raised after the lock is released, so handlers never run while holding
            // _gate.
            if (neu)
            {
                Unterbrochen?.Invoke();
            }
            // Called on every report. StarteUeberwachung ignores the call while a monitor is
            // already running.
            StarteUeberwachung();

            return true;
        }

        /// <summary>
        /// Meldet eine erfolgreiche Datenbankanfrage; eine gemerkte Unterbrechung gilt dann als behoben.
        /// </summary>
        public static void MeldeErfolg()
        {
            // Only the change from interrupted to connected raises the event, so repeated
            // successes raise it once.
            var behoben = false;
            lock (_gate)
            {
                if (_istUnterbrochen)
                {
                    _istUnterbrochen = false;
                    behoben = true;
                }
            }

            if (behoben)
            {
                Wiederhergestellt?.Invoke();
            }
        }

        /// <summary>
        /// Wartet auf die Wiederherstellung der Cloud.
        /// </summary>
        public static async Task<bool> WarteAufVerbindungAsync(TimeSpan timeout, CancellationToken ct = default)
        {
            if (!IstUnterbrochen)
            {
                return true;
            }

            StarteUeberwachung();
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // RunContinuationsAsynchronously keeps the waiting caller from running inline inside
            // the Wiederhergestellt invocation.
            void Wieder() => tcs.TrySetResult(true);

            Wiederhergestellt += Wieder;
            try
            {
                // The second check after subscribing covers a recovery that happened between the
                // first check and the subscription.
                if (!IstUnterbrochen)
                {
                    return true;
                }
                // On timeout this returns false unless the state recovered meanwhile. If ct is
                // cancelled, the next line throws OperationCanceledException.
                var wartung = await Task.WhenAny(tcs.Task, Task.Delay(timeout, ct)).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                return ReferenceEquals(wartung, tcs.Task) || !IstUnterbrochen;
            }
            finally
            {
                Wiederhergestellt -= Wieder;
            }
        }

        /// <summary>
        /// Setzt den Überwachungs-Zustand und alle Ersatzfunktionen auf den Ursprung zurück.
        /// </summary>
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
        /// Startet genau eine Hintergrundaufgabe, die den Ping wiederholt.
        /// </summary>
        private static void StarteUeberwachung()
        {
            // Läuft bereits eine Überwachung, wird keine weitere gestartet.
            if (Interlocked.CompareExchange(ref _ueberwachungLaeuft, 1, 0) != 0)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    // Stops once another caller reports success, even without a successful ping.
                    while (IstUnterbrochen)
                    {
                        try
                        {
                            // Uses CancellationToken.None, so the loop runs until reachability
                            // returns. MeldeErfolg then raises Wiederhergestellt.
                            if (await PingAsync(CancellationToken.None).ConfigureAwait(false))
                            {
                                MeldeErfolg();
                                return;
                            }
                        }
                        catch
                        {
                            // Ein Fehler beim Ping gilt als weiterhin nicht erreichbar.
                        }
                        // Read on every round, so a changed interval applies from the next round.
                        await Task.Delay(PruefIntervall).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // The flag is cleared before the re-check. A report that came in while the
                    // loop was ending, and was ignored because the flag was still set, then starts
                    // a new monitor.
                    Interlocked.Exchange(ref _ueberwachungLaeuft, 0);
                    if (IstUnterbrochen)
                    {
                        // Eine zuvor gemeldete Unterbrechung läuft weiter.
                        StarteUeberwachung();
                    }
                }
            });
        }

        /// <summary>
        /// Prüft, ob die Cloud aktuell erreichbar ist.
        /// </summary>
        /// <returns>
        /// <c>true</c>, sofern der Supabase-Endpunkt überhaupt antwortet; sonst <c>false</c>.
        /// </returns>
        private static async Task<bool> PingAsync(CancellationToken ct)
        {
            // Tests ersetzen die Prüfung durch eine eigene Funktion.
            if (PingFunktionOverride is { } test)
            {
                return await test(ct).ConfigureAwait(false);
            }

            string? endpunkt;
            lock (_gate)
            {
                endpunkt = _pingUrl;
            }

            // Ohne Konfiguration lässt sich nur die Verfügbarkeit eines Netzwerks prüfen.
            if (endpunkt == null)
            {
                // Checks only for a local network, so this can return true while the cloud is
                // still unreachable.
                return NetworkInterface.GetIsNetworkAvailable();
            }

            try
            {
                using var anfrage = new HttpRequestMessage(HttpMethod.Get, endpunkt + "/auth/v1/health");
                // Waits only for the headers, not the body. The client's 4-second timeout ends
                // with false.
                using var antwort = await _pingClient
                    .SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);
                // Jede HTTP-Antwort, auch ein Fehlercode, zeigt, dass der Server erreichbar ist.
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
