using System.IO.Pipes;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Die Horch-Seite in der Desktop-App: nimmt Anfragen entgegen und gibt sie an den
/// <see cref="Bearbeiter"/> weiter.
///
/// Gehört in die App prozess:ui und lauscht auf einer Pipe, die nur der aktuelle Benutzer erreicht.
/// Lässt sich die Pipe nicht anlegen: <b>keine zweite Empfangsstelle</b> – die Steuerung ist aus,
/// alles andere läuft weiter.
/// </summary>
public sealed class SteuerungsServer
{
    /// <summary>Mehrere lauschende Instanzen, damit eine neue Verbindung angenommen wird, während eine andere noch bedient wird.</summary>
    private const int HoechstInstanzen = 4;

    /// <summary>Bekommt die Anfrage und liefert die Antwort.</summary>
    public delegate Task<SteuerungsAntwort> Bearbeiter(SteuerungsAnfrage anfrage, CancellationToken abbruch);

    private readonly Bearbeiter _bearbeiter;
    private readonly string _pipeName;

    /// <summary>Zeitlimit für die erste Zeile – ein Verbinder, der nichts schickt, wird gekappt.</summary>
    private readonly TimeSpan _lesezeit;

    public SteuerungsServer(Bearbeiter bearbeiter, string? pipeName = null, TimeSpan? lesezeit = null)
    {
        _bearbeiter = bearbeiter;
        _pipeName = pipeName ?? SteuerungsProtokoll.PipeName();
        // The 10 s default limits only the reading of the request. The Bearbeiter runs without a
        // time limit of its own.
        _lesezeit = lesezeit ?? TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// Lauscht, bis <paramref name="abbruch"/> kommt (dann <c>true</c>). Lässt sich die erste Instanz
    /// nicht anlegen (Name belegt oder kein Zugriff), ist der Rückgabewert <c>false</c> – der Aufrufer
    /// startet dann keine Steuerung.
    /// </summary>
    public async Task<bool> LaufenAsync(CancellationToken abbruch)
    {
        NamedPipeServerStream lauscher;
        try
        {
            // FirstPipeInstance fails when any instance with this name already exists, so there is
            // never a second listener.
            lauscher = NeueInstanz(erste: true);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false; // keine zweite Empfangsstelle – Schalter bleibt aus
        }

        while (true)
        {
            // Cancellation while waiting is the normal shutdown and returns true.
            try { await lauscher.WaitForConnectionAsync(abbruch); }
            catch (OperationCanceledException) { await lauscher.DisposeAsync(); return true; }
            catch (IOException)
            {
                // Die Pipe ist zerbrochen: die kaputte Instanz abräumen und eine neue lauschende
                // anlegen – notfalls mit kurzer Wartepause, bis Name und Sperren frei sind.
                await lauscher.DisposeAsync();
                var neu = VersucheNeueInstanz() ?? await WarteAufNeueInstanzAsync(abbruch);
                if (neu is null) return true;
                lauscher = neu;
                continue;
            }

            // Schon vor der Bedienung eine neue lauschende Instanz anlegen, damit die nächste
            // Anfrage nicht auf das Ende der Bedienung warten muss.
            var bedient = lauscher;
            // At most 4 instances exist. When all are taken, creation fails and
            // WarteAufNeueInstanzAsync polls until one is freed.
            var weitere = VersucheNeueInstanz();
            // This is not awaited, so listening continues while this connection is served.
            // BedieneAsync turns its errors into replies itself.
            BedieneAsync(bedient, abbruch);
            lauscher = weitere ?? await WarteAufNeueInstanzAsync(abbruch);
            // This is null only after cancellation.
            if (lauscher is null) return true;
        }
    }

    /// <summary>Eine weitere lauschende Instanz – scheitert sie, ist das Ergebnis null.</summary>
    private NamedPipeServerStream? VersucheNeueInstanz()
    {
        try { return NeueInstanz(erste: false); }
        catch (IOException) { return null; }
    }

    /// <summary>Wartet in kleinen Schritten, bis eine neue Instanz angelegt werden kann (null = abgebrochen).</summary>
    private async Task<NamedPipeServerStream?> WarteAufNeueInstanzAsync(CancellationToken abbruch)
    {
        NamedPipeServerStream? neu;
        do
        {
            // The wait polls every 100 ms. Cancellation ends it with null.
            try { await Task.Delay(100, abbruch); }
            catch (OperationCanceledException) { return null; }
            neu = VersucheNeueInstanz();
        } while (neu is null);
        return neu;
    }

    /// <summary>
    /// Byte mode is enough because newlines delimit the messages. The cap of 4 counts all instances
    /// of this name.
    /// </summary>
    private NamedPipeServerStream NeueInstanz(bool erste) =>
        new(_pipeName, PipeDirection.InOut, HoechstInstanzen, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous
            | PipeOptions.CurrentUserOnly
            | (erste ? PipeOptions.FirstPipeInstance : PipeOptions.None));

    /// <summary>
    /// EINE Verbindung: Anfrage lesen (mit Zeitlimit), vom Bearbeiter bearbeiten lassen, Antwort schreiben.
    /// Jeder Fehler hier wird zur Fehlschlag-Antwort mit Meldung – der Listener fällt nie über einen fremden Auftrag.
    /// </summary>
    private async Task BedieneAsync(NamedPipeServerStream leitung, CancellationToken abbruch)
    {
        await using (leitung)
        {
            SteuerungsAntwort antwort;
            try
            {
                string zeile;
                using (var lesen = CancellationTokenSource.CreateLinkedTokenSource(abbruch))
                {
                    // The timer covers only the read. The Bearbeiter below gets the plain app
                    // token.
                    lesen.CancelAfter(_lesezeit);
                    zeile = await SteuerungsProtokoll.LiesZeileAsync(leitung, lesen.Token);
                }

                var anfrage = SteuerungsProtokoll.AnfrageAus(zeile);
                // A different version is answered without calling the Bearbeiter.
                antwort = anfrage.Version != SteuerungsProtokoll.Version
                    ? SteuerungsAntwort.Fehlschlag("falsche_version",
                        $"Protokollversion {anfrage.Version} wird nicht verstanden (erwartet {SteuerungsProtokoll.Version}). " +
                        "BribeRio und den MCP-Server auf denselben Stand bringen.")
                    : await _bearbeiter(anfrage, abbruch);
            }
            catch (OperationCanceledException) when (!abbruch.IsCancellationRequested)
            {
                // This is also reached when the Bearbeiter throws a cancellation of its own while
                // the app keeps running.
                antwort = SteuerungsAntwort.Fehlschlag("zeitueberschreitung",
                    "Die Anfrage kam nicht vollständig an.");
            }
            catch (SteuerungsProtokollException ex)
            {
                antwort = SteuerungsAntwort.Fehlschlag("ungueltige_anfrage", ex.Message);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                antwort = SteuerungsAntwort.Fehlschlag("fehlgeschlagen", ex.Message);
            }
            catch (OperationCanceledException)
            {
                // No reply is written. The client then reads an empty stream and reports
                // "fehlgeschlagen".
                return; // Beenden der App
            }

            try
            {
                // This fails when the client has already given up, e.g. after its 60 s default.
                await SteuerungsProtokoll.SchreibeZeileAsync(leitung, SteuerungsProtokoll.AlsZeile(antwort), abbruch);
            }
            catch (Exception) { /* Der Aufrufer hängt nicht mehr dran – nichts zu melden */ }
        }
    }
}
