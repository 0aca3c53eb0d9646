/*
 * Runs one chat session as a named-pipe control server and publishes how to reach it in an access
 * file protected with DPAPI for the current user. StartAsync checks the context, creates a random
 * pipe name and a 32-byte key, starts SteuerungsServer with BearbeiteAsync as its handler, writes
 * the file, checks validity again and then starts a 100 ms monitor loop. Every request must carry
 * the key and pass IstGueltigAsync before and after it is handled. Expiry, a failed check or
 * disposal all cancel the shared _stopp token through Anhalten, which ends both the server and the
 * monitor. DisposeAsync then zeroes the key and deletes the file.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using BribeRio.SharedModels.Steuerung;
namespace BribeRio.SharedModels.Mcp.LiveChat;
/// <summary>
/// Benannte BribeRio-Chat-Sitzung für genau einen geöffneten Mandanten, logischen Client und Bearbeiter.
/// Der zusätzliche Ablaufschutz gilt über Zugangsdatei, Verbindung und jede Anfrage; die geschützte Zugangsdatei wird
/// beim Beenden gelöscht und der Zufallsschlüssel im Speicher überschrieben.
/// </summary>
public sealed class LiveChatMcpSitzung : IAsyncDisposable
{
    internal const string UngueltigCode = "livechat_sitzung_ungueltig";
    internal const string UngueltigMeldung = "Die BribeRio-Chat-Sitzung ist nicht mehr verfügbar. Bitte den Chat in BribeRio erneut öffnen.";
    internal const string KontextBefehl = "livechat_sitzung";
    private readonly byte[] _schluessel;
    private readonly LiveChatMcpKontext _kontext;
    private readonly Func<CancellationToken, Task<bool>> _istAktuell;
    private readonly SteuerungsServer.Bearbeiter _bearbeiter;
    private readonly CancellationTokenSource _stopp;
    private readonly CancellationToken _sitzungsAbbruch;
    private Task<bool>? _lauf;
    private Task? _ueberwachung;
    private bool _dateiErzeugt;
    private int _beendet;
    public string Zugangspfad { get; }
    private LiveChatMcpSitzung(LiveChatMcpKontext kontext, Func<CancellationToken, Task<bool>> istAktuell, SteuerungsServer.Bearbeiter bearbeiter, byte[] schluessel, string zugangspfad, CancellationToken abbruch)
    {
        _kontext = kontext;
        _istAktuell = istAktuell;
        _bearbeiter = bearbeiter;
        _schluessel = schluessel;
        Zugangspfad = zugangspfad;
        _stopp = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        _sitzungsAbbruch = _stopp.Token;
        var frist = kontext.GueltigBis - DateTimeOffset.UtcNow;
        // Lifetime is the smaller of the time left and 15 minutes, and zero if already expired.
        // For example, GueltigBis 20 minutes ahead gives 15 minutes, while 5 minutes ahead gives
        // 5.
        _stopp.CancelAfter(frist <= TimeSpan.Zero ? TimeSpan.Zero : frist > TimeSpan.FromMinutes(15) ? TimeSpan.FromMinutes(15) : frist);
    }
    public static async Task<LiveChatMcpSitzung> StartAsync(LiveChatMcpKontext kontext, Func<CancellationToken, Task<bool>> istAktuell, SteuerungsServer.Bearbeiter bearbeiter, CancellationToken abbruch = default, string? ablageRoot = null)
    {
        ArgumentNullException.ThrowIfNull(kontext); ArgumentNullException.ThrowIfNull(istAktuell); ArgumentNullException.ThrowIfNull(bearbeiter);
        if (!GueltigerKontext(kontext)) throw new ArgumentException("Ungültiger LiveChat-Sitzungskontext.", nameof(kontext));
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("LiveChat-Sitzungen benötigen Windows.");
        abbruch.ThrowIfCancellationRequested();
        var wurzel = ablageRoot ?? Path.Combine(Path.GetTempPath(), "BribeRio.LiveChat");
        var pfad = Path.Combine(Path.GetFullPath(wurzel), "sitzung-" + Guid.NewGuid().ToString("N") + ".bin");
        // The 32-byte key is written in Base64 into the access file, and requests must present it
        // in the same form.
        var schluessel = RandomNumberGenerator.GetBytes(32);
        var sitzung = new LiveChatMcpSitzung(kontext, istAktuell, bearbeiter, schluessel, pfad, abbruch);
        // Every failure disposes the half-built session. Cancellation is rethrown as is, and any
        // other exception becomes the same invalid-session message.
        try
        {
            if (!await sitzung.IstGueltigAsync(abbruch).ConfigureAwait(false)) throw new InvalidOperationException(UngueltigMeldung);
            // 16 random bytes give a 32-character hex suffix, so the pipe name differs for each
            // session.
            var pipe = "BribeRio.LiveChat." + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var zugang = new LiveChatMcpZugang(1, pipe, Convert.ToBase64String(schluessel), kontext.SitzungsId, kontext.GueltigBis);
            var klarinhalt = JsonSerializer.SerializeToUtf8Bytes(zugang, SteuerungsProtokoll.Json);
            byte[] geschuetzt;
            // The plaintext holding the key is zeroed even if Protect throws.
            try { geschuetzt = ProtectedData.Protect(klarinhalt, null, DataProtectionScope.CurrentUser); }
            finally { CryptographicOperations.ZeroMemory(klarinhalt); }
            sitzung._lauf = new SteuerungsServer(new SteuerungsServer.Bearbeiter(sitzung.BearbeiteAsync), pipe).LaufenAsync(sitzung._stopp.Token);
            // A server task that has already finished with false fails the start before any access
            // file exists.
            if (sitzung._lauf.IsCompleted && !await sitzung._lauf.ConfigureAwait(false)) throw new InvalidOperationException(UngueltigMeldung);
            Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
            // CreateNew throws if the file already exists. The flag is set right after opening, so
            // disposal deletes the file even if the write fails.
            await using (var datei = new FileStream(pfad, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                sitzung._dateiErzeugt = true;
                await datei.WriteAsync(geschuetzt, abbruch).ConfigureAwait(false);
            }
            // Validity is checked again after the file write, since the callback or expiry may
            // have changed during the awaits.
            if (!await sitzung.IstGueltigAsync(abbruch).ConfigureAwait(false)) throw new InvalidOperationException(UngueltigMeldung);
            abbruch.ThrowIfCancellationRequested();
            sitzung._ueberwachung = sitzung.UeberwacheAsync();
            return sitzung;
        }
        catch (OperationCanceledException) { await sitzung.DisposeAsync().ConfigureAwait(false); throw; }
        catch { await sitzung.DisposeAsync().ConfigureAwait(false); throw new InvalidOperationException(UngueltigMeldung); }
    }
    internal static bool GueltigerKontext(LiveChatMcpKontext k)
    {
        var jetzt = DateTimeOffset.UtcNow;
        // GueltigBis must lie in the future and no more than 15 minutes ahead, which matches the
        // cap used in the constructor.
        return TextGueltig(k.SitzungsId, 128) && TextGueltig(k.SqlInstanz, 256) && TextGueltig(k.Datenbank, 128) && k.FirmaId > 0 && k.MitgliedId > 0 && k.BenutzerId != Guid.Empty && k.GueltigBis > jetzt && k.GueltigBis <= jetzt.AddMinutes(15);
    }
    /// <summary>
    /// Rejects null, blank, overlong text and text containing any control character.
    /// </summary>
    private static bool TextGueltig(string? text, int maximum) => !string.IsNullOrWhiteSpace(text) && text.Length <= maximum && !text.Any(char.IsControl);
    private async Task<bool> IstGueltigAsync(CancellationToken abbruch)
    {
        // An ended or cancelled session fails at once without calling the callback.
        if (Volatile.Read(ref _beendet) != 0 || _sitzungsAbbruch.IsCancellationRequested) return false;
        if (_kontext.GueltigBis <= DateTimeOffset.UtcNow) { Anhalten(); return false; }
        try
        {
            // WaitAsync abandons a callback that hangs once the session token is cancelled. Any
            // exception, including that cancellation, stops the session.
            var aktuell = await _istAktuell(_sitzungsAbbruch).WaitAsync(_sitzungsAbbruch).ConfigureAwait(false);
            if (!aktuell || _kontext.GueltigBis <= DateTimeOffset.UtcNow) { Anhalten(); return false; }
            // Rechecked because disposal or cancellation may have happened while the callback was
            // awaited.
            return Volatile.Read(ref _beendet) == 0 && !_sitzungsAbbruch.IsCancellationRequested;
        }
        catch { Anhalten(); return false; }
    }
    private void Anhalten() { try { _stopp.Cancel(); } catch (ObjectDisposedException) { } catch (AggregateException) { } }
    private async Task UeberwacheAsync()
    {
        try
        {
            while (!_sitzungsAbbruch.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100), _sitzungsAbbruch).ConfigureAwait(false);
                // The loop ends on the first failed check, and that check has already cancelled
                // _stopp.
                if (!await IstGueltigAsync(_sitzungsAbbruch).ConfigureAwait(false)) return;
            }
        }
        catch (OperationCanceledException) when (_sitzungsAbbruch.IsCancellationRequested) { }
    }
    private bool RichtigerSchluessel(string? wert)
    {
        // Rejects oversized input before decoding; 32 bytes encode to 44 Base64 characters.
        if (wert is null || wert.Length > 128) return false;
        Span<byte> erwartet = stackalloc byte[32];
        // Decoding fails if the value holds more than 32 bytes, and the count check rejects
        // shorter ones. FixedTimeEquals compares without stopping at the first mismatch.
        try { return Convert.TryFromBase64String(wert, erwartet, out var geschrieben) && geschrieben == 32 && CryptographicOperations.FixedTimeEquals(erwartet, _schluessel); }
        finally { CryptographicOperations.ZeroMemory(erwartet); }
    }
    private async Task<SteuerungsAntwort> BearbeiteAsync(SteuerungsAnfrage anfrage, CancellationToken abbruch)
    {
        if (!RichtigerSchluessel(anfrage.SitzungsSchluessel) || !await IstGueltigAsync(abbruch).ConfigureAwait(false))
        {
            return Ungueltig();
        }

        SteuerungsAntwort antwort;
        try
        {
            // The context command is answered from _kontext here. Other commands go to the outer
            // handler as a new request with only four fields copied, so the session key is not
            // carried over, and they run under the session token.
            antwort = anfrage.Befehl == KontextBefehl
                ? SteuerungsAntwort.Erfolg("BribeRio-Chat-Sitzung", _kontext)
                : await _bearbeiter(
                    new SteuerungsAnfrage
                    {
                        Version = anfrage.Version, Befehl = anfrage.Befehl,
                        Argumente = anfrage.Argumente, Absender = anfrage.Absender
                    },
                    _sitzungsAbbruch).WaitAsync(_sitzungsAbbruch).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (abbruch.IsCancellationRequested) { return Ungueltig(); }
        catch { return SteuerungsAntwort.Fehlschlag("fehlgeschlagen", "Die BribeRio-Chat-Anfrage konnte nicht bearbeitet werden."); }
        // A result produced while the session expired is replaced by the invalid-session answer.
        return await IstGueltigAsync(abbruch).ConfigureAwait(false) ? antwort : Ungueltig();
    }
    internal static SteuerungsAntwort Ungueltig() => SteuerungsAntwort.Fehlschlag(UngueltigCode, UngueltigMeldung);
    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _beendet, 1) != 0) return;
        Anhalten();
        try
        {
            // Waits for the server and monitor to end after cancellation, and ignores their
            // exceptions.
            if (_lauf is not null) await _lauf.ConfigureAwait(false);
            if (_ueberwachung is not null) await _ueberwachung.ConfigureAwait(false);
        }
        catch { }
        finally
        {
            // The key is zeroed and the file is removed even if the waits fail. IO and access
            // errors during deletion are ignored.
            CryptographicOperations.ZeroMemory(_schluessel);
            _stopp.Dispose();
            if (_dateiErzeugt) { try { File.Delete(Zugangspfad); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
        }
    }
}
/// <summary>
/// Payload serialized into the access file: format version, pipe name, Base64 key, session id and
/// expiry.
/// </summary>
internal sealed record LiveChatMcpZugang(int Version, string PipeName, string SitzungsSchluessel, string SitzungsId, DateTimeOffset GueltigBis);
