using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using BribeRio.SharedModels.Mcp;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Der Weg vom MCP-Server (prozess:mcp) zur laufenden Desktop-App (prozess:ui).
/// Ein Verbindungsaufbau je Aufruf. Der Client wartet nur kurz auf einen Horcher und sagt dann,
/// dass die App nicht erreichbar ist.
/// </summary>
public static class SteuerungsClient
{
    /// <summary>Was der Mensch lesen muss, wenn die App nichts hört (nicht laufend, anderer Benutzer).</summary>
    public const string AppNichtErreichbarMeldung =
        "BribeRio läuft nicht (oder in einer Fassung ohne Claude-Steuerung). "
        + "Bitte BribeRio starten und anmelden.";

    /// <summary>
    /// Schickt eine Anfrage und wartet auf die Antwort. Ohne Antwort der Desktop-App wird daraus
    /// KEIN Erfolg – sondern eine Fehlschlag-Antwort, damit Claude das melden kann.
    /// </summary>
    public static async Task<SteuerungsAntwort> SendeAsync(
        SteuerungsAnfrage anfrage,
        string? pipeName = null,
        TimeSpan? verbindungsZeit = null,
        TimeSpan? antwortZeit = null,
        CancellationToken abbruch = default)
    {
        // One connection per call. CurrentUserOnly makes a pipe owned by another Windows user fail
        // to connect rather than be used.
        await using var leitung = new NamedPipeClientStream(
            serverName: ".",
            pipeName: pipeName ?? SteuerungsProtokoll.PipeName(),
            direction: PipeDirection.InOut,
            options: PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

        try
        {
            // The default wait is 2 s, passed on as 2000 ms. A cancellation through abbruch is not
            // caught here and reaches the caller.
            await leitung.ConnectAsync((int)(verbindungsZeit ?? TimeSpan.FromSeconds(2)).TotalMilliseconds, abbruch);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // Keine App da: kein Fehlersturm mit Pipenamen. Die Meldung ist für den Menschen.
            return SteuerungsAntwort.Fehlschlag("app_nicht_erreichbar", AppNichtErreichbarMeldung);
        }

        using var endeZeit = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        // One 60 s budget covers writing the request and reading the reply together.
        endeZeit.CancelAfter(antwortZeit ?? TimeSpan.FromSeconds(60));

        try
        {
            await SteuerungsProtokoll.SchreibeZeileAsync(leitung, SteuerungsProtokoll.AlsZeile(anfrage), endeZeit.Token);
            var antwortText = await SteuerungsProtokoll.LiesZeileAsync(leitung, endeZeit.Token);
            return SteuerungsProtokoll.AntwortAus(antwortText);
        }
        catch (OperationCanceledException) when (!abbruch.IsCancellationRequested)
        {
            // Only the own timer leads here. When the caller cancels, the filter lets the
            // exception pass on.
            return SteuerungsAntwort.Fehlschlag("zeitueberschreitung", "BribeRio hat nicht rechtzeitig geantwortet.");
        }
        catch (Exception ex) when (ex is IOException or SteuerungsProtokollException)
        {
            // Other exception types are not turned into a reply and propagate.
            return SteuerungsAntwort.Fehlschlag("fehlgeschlagen", ex.Message);
        }
    }
}
