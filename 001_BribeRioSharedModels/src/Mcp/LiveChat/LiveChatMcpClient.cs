/*
 * Opens a live-chat session from an access file that was encrypted with Windows DPAPI for the
 * current user. It decrypts the file, deserializes it into a LiveChatMcpZugang and validates that
 * data before building a client. SendeAsync wraps each command in a SteuerungsAnfrage that carries
 * the session key and sends it over the named pipe given in the access data. LiesKontextAsync uses
 * SendeAsync to fetch the session context and checks it against the same access data. Failures
 * surface either as the single exception from Fehler or as LiveChatMcpSitzung.Ungueltig.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels.Steuerung;

namespace BribeRio.SharedModels.Mcp.LiveChat;

/// <summary>MCP-seitige Steuerung eines laufenden Chats, mit Kontrakt- und Zeitprüfung.</summary>
public sealed class LiveChatMcpClient
{
    /// <summary>
    /// Fixed for the client's lifetime; its GueltigBis is checked again on every send.
    /// </summary>
    private readonly LiveChatMcpZugang _zugang;
    private LiveChatMcpClient(LiveChatMcpZugang zugang) { _zugang = zugang; }

    /// <summary>
    /// The outer catch swaps every failure (I/O, decryption, JSON or validation) for the same
    /// exception, so callers cannot tell the causes apart.
    /// </summary>
    public static LiveChatMcpClient Oeffne(string zugangspfad)
    {
        try
        {
            if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(zugangspfad)) throw Fehler();
            using var datei = new System.IO.FileStream(zugangspfad, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            long dateigroesse = datei.Length;
            // Empty files and files over 64 KiB are rejected before the buffer is allocated, which
            // also keeps the int cast below in range.
            if (dateigroesse <= 0 || dateigroesse > 65536)
                throw Fehler();
            byte[] geschuetzt = new byte[(int)datei.Length];
            datei.ReadExactly(geschuetzt);
            // With CurrentUser scope, only the same Windows user who protected the file can
            // decrypt it.
            byte[] klar = ProtectedData.Unprotect(geschuetzt, null, DataProtectionScope.CurrentUser);
            LiveChatMcpZugang? zugang;
            // The plaintext buffer is zeroed in finally, whether deserialization succeeds or
            // throws.
            try { zugang = JsonSerializer.Deserialize<LiveChatMcpZugang>(klar, SteuerungsProtokoll.Json); }
            finally { CryptographicOperations.ZeroMemory(klar); }
            if (zugang == null || zugang.Version != 1 || !GueltigerZugang(zugang)) throw Fehler();
            return new LiveChatMcpClient(zugang);
        }
        catch { throw Fehler(); }
    }

    private static bool GueltigerZugang(LiveChatMcpZugang z)
    {
        // GueltigBis must lie in the future and at most 15 minutes ahead; an expiry 20 minutes out
        // is rejected. The key string is capped at 128 characters before decoding.
        if (string.IsNullOrWhiteSpace(z.PipeName) || !z.PipeName.StartsWith("BribeRio.LiveChat.", StringComparison.Ordinal)
            || z.PipeName.Length > 128 || z.PipeName.Any(char.IsControl)
            || string.IsNullOrWhiteSpace(z.SitzungsId) || z.SitzungsId.Length > 128
            || z.GueltigBis <= DateTimeOffset.UtcNow
            || z.GueltigBis > DateTimeOffset.UtcNow.AddMinutes(15) || z.SitzungsSchluessel == null
            || z.SitzungsSchluessel.Length > 128) return false;
        // The key must decode to exactly 32 bytes: TryFromBase64String fails when the data would
        // not fit, and the count check rejects shorter keys. The scratch buffer is wiped
        // afterwards.
        Span<byte> schluessel = stackalloc byte[32];
        try
        { return Convert.TryFromBase64String(z.SitzungsSchluessel, schluessel, out int geschrieben) && geschrieben == 32; }
        finally { CryptographicOperations.ZeroMemory(schluessel); }
    }

    /// <summary>
    /// Sends "livechat_sitzung" with empty arguments. The returned context must pass
    /// GueltigerKontext and match the access data's SitzungsId and GueltigBis exactly.
    /// </summary>
    public async Task<LiveChatMcpKontext> LiesKontextAsync(CancellationToken abbruch = default)
    {
        var antwort = await SendeAsync("livechat_sitzung", new { }, abbruch: abbruch);
        if (!antwort.Ok || antwort.Daten == null) throw Fehler();
        try
        {
            var kontext = JsonSerializer.Deserialize<LiveChatMcpKontext>(antwort.Daten.Value, SteuerungsProtokoll.Json);
            if (kontext == null || !LiveChatMcpSitzung.GueltigerKontext(kontext)
                || kontext.SitzungsId != _zugang.SitzungsId || kontext.GueltigBis != _zugang.GueltigBis) throw Fehler();
            return kontext;
        }
        catch { throw Fehler(); }
    }

    public async Task<SteuerungsAntwort> SendeAsync(string befehl, object argumente,
        TimeSpan? antwortZeit = null, CancellationToken abbruch = default)
    {
        abbruch.ThrowIfCancellationRequested();
        // Once the access has expired, Ungueltig is returned without contacting the pipe.
        if (_zugang.GueltigBis <= DateTimeOffset.UtcNow) return LiveChatMcpSitzung.Ungueltig();
        // Cancellation through the caller's token is rethrown. Any other exception, including a
        // cancellation the caller did not request, becomes Ungueltig.
        try
        {
            return await SteuerungsClient.SendeAsync(new SteuerungsAnfrage
            {
                Befehl = befehl,
                Argumente = JsonSerializer.SerializeToElement(argumente, SteuerungsProtokoll.Json),
                Absender = "BribeRio LiveChat",
                SitzungsSchluessel = _zugang.SitzungsSchluessel
            }, _zugang.PipeName, null, antwortZeit, abbruch);
        }
        catch (OperationCanceledException) when (abbruch.IsCancellationRequested) { throw; }
        catch { return LiveChatMcpSitzung.Ungueltig(); }
    }
    private static InvalidOperationException Fehler()
        => new("Die BribeRio-Chat-Sitzung ist nicht mehr verfügbar. Bitte den Chat in BribeRio erneut öffnen.");
}

/// <summary>Minimaler, benutzer- und sitzungsgebundener Laufzeitkontext; er enthält keine Geheimnisse.</summary>
public sealed record LiveChatMcpKontext(string SitzungsId, string SqlInstanz, string Datenbank,
    int FirmaId, int MitgliedId, Guid BenutzerId, DateTimeOffset GueltigBis);
