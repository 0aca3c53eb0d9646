/*
 * Holds three update channels: a main feed, plus recovery and guard feeds on the second host. Each
 * has a feed address, a signature address, a host list and a path prefix. Feed loading fetches the
 * feed and its signature without caches, verifies the raw bytes with UpdateFeedSignatur and only
 * then returns the text. LadeAsync streams a file to disk through a side file, and Sha256Hex and
 * Sha256Passt hash such a file for comparison with an expected digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Update
{
    /// <summary>
    /// Die vertrauten Update-Quellen, ihre Prüfung und das Laden von Feed und Paket.
    /// </summary>
    public static class UpdateQuelle
    {
        public const string FeedUrl = "https://updates-primary.example/updates/version.json";
        public const string FeedSignaturUrl = "https://updates-primary.example/updates/version.json.sig";
        private const string ErlaubterPfad = "/updates/";

        public const string RecoveryFeedUrl = "https://updates-secondary.example/recovery/version.json";
        public const string RecoveryFeedSignaturUrl = "https://updates-secondary.example/recovery/version.json.sig";
        private const string RecoveryPfad = "/recovery/";

        public const string GuardFeedUrl = "https://updates-secondary.example/guard/version.json";
        public const string GuardFeedSignaturUrl = "https://updates-secondary.example/guard/version.json.sig";
        private const string GuardPfad = "/guard/";

        private static readonly string[] ErlaubteHosts = { "updates-primary.example", "updates-secondary.example" };
        private static readonly string[] RecoveryHosts = { "updates-secondary.example" };
        private static readonly string[] GuardHosts = { "updates-secondary.example" };

        public static bool IstErlaubt(string? url) => Erlaubt(url, ErlaubteHosts, ErlaubterPfad);

        public static bool IstRecoveryErlaubt(string? url) => Erlaubt(url, RecoveryHosts, RecoveryPfad);

        public static bool IstGuardErlaubt(string? url) => Erlaubt(url, GuardHosts, GuardPfad);

        /// <summary>
        /// The address is trimmed before parsing. It passes only when it is absolute HTTPS, its
        /// host matches a listed one ignoring case, it uses the default port, its path starts with
        /// the prefix compared case-sensitively, and it carries no user info. An explicit port such
        /// as 8443 fails, and so does a path with the prefix in capitals.
        /// </summary>
        private static bool Erlaubt(string? url, IReadOnlyCollection<string> hosts, string pfad)
        {
            if (string.IsNullOrWhiteSpace(url)
                || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            {
                return false;
            }

            return uri.Scheme == Uri.UriSchemeHttps
                && hosts.Any(h => string.Equals(uri.Host, h, StringComparison.OrdinalIgnoreCase))
                && uri.IsDefaultPort
                && uri.AbsolutePath.StartsWith(pfad, StringComparison.Ordinal)
                && string.IsNullOrEmpty(uri.UserInfo);
        }

        /// <summary>
        /// Lädt den Feed samt Signatur. Fehlt die Signatur oder passt sie nicht: <c>null</c>.
        /// </summary>
        public static Task<string?> LadeFeedGeprueftAsync(HttpClient http, CancellationToken ct)
            => LadeFeedGeprueftAsync(http, UpdateFeedSignatur.Herausgeber, ct);

        public static Task<string?> LadeFeedGeprueftAsync(HttpClient http,
            IReadOnlyList<UpdateHerausgeber> herausgeber, CancellationToken ct)
            => LadeGeprueftAsync(http, FeedUrl, FeedSignaturUrl, herausgeber, ct);

        public static Task<string?> LadeRecoveryFeedGeprueftAsync(HttpClient http, CancellationToken ct)
            => LadeRecoveryFeedGeprueftAsync(http, UpdateFeedSignatur.Herausgeber, ct);

        public static Task<string?> LadeRecoveryFeedGeprueftAsync(HttpClient http,
            IReadOnlyList<UpdateHerausgeber> herausgeber, CancellationToken ct)
            => LadeGeprueftAsync(http, RecoveryFeedUrl, RecoveryFeedSignaturUrl, herausgeber, ct);

        public static Task<string?> LadeGuardFeedGeprueftAsync(HttpClient http, CancellationToken ct)
            => LadeGuardFeedGeprueftAsync(http, UpdateFeedSignatur.Herausgeber, ct);

        public static Task<string?> LadeGuardFeedGeprueftAsync(HttpClient http,
            IReadOnlyList<UpdateHerausgeber> herausgeber, CancellationToken ct)
            => LadeGeprueftAsync(http, GuardFeedUrl, GuardFeedSignaturUrl, herausgeber, ct);

        // Beide Abrufe umgehen Zwischenspeicher, damit Feed und Signatur zusammenpassen.
        private static async Task<string?> LadeGeprueftAsync(HttpClient http, string feedUrl, string signaturUrl,
            IReadOnlyList<UpdateHerausgeber> herausgeber, CancellationToken ct)
        {
            // A failed feed request throws from EnsureSuccessStatusCode. A failed signature
            // request below returns null instead. Callers therefore see feed network errors as
            // exceptions, but a missing signature as an unverified result.
            using var feedAntwort = await http.SendAsync(OhneZwischenspeicher(feedUrl), ct).ConfigureAwait(false);
            feedAntwort.EnsureSuccessStatusCode();
            var inhalt = await feedAntwort.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

            using var sigAntwort = await http.SendAsync(OhneZwischenspeicher(signaturUrl), ct).ConfigureAwait(false);
            if (!sigAntwort.IsSuccessStatusCode)
            {
                return null;
            }
            var signatur = await sigAntwort.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Verification runs on the exact bytes received, before any byte-order mark is
            // removed, so the signature must cover the file exactly as served.
            if (!UpdateFeedSignatur.IstEcht(inhalt, signatur, herausgeber))
            {
                return null;
            }

            // A leading UTF-8 byte-order mark (EF BB BF) is skipped so the returned text does not
            // start with an invisible character. A body shorter than 3 bytes is decoded from
            // offset 0.
            var anfang = inhalt.Length >= 3 && inhalt[0] == 0xEF && inhalt[1] == 0xBB && inhalt[2] == 0xBF ? 3 : 0;
            return System.Text.Encoding.UTF8.GetString(inhalt, anfang, inhalt.Length - anfang);
        }

        /// <summary>
        /// A new request message is built on each call because a message can be sent only once. The
        /// no-cache header keeps intermediaries from serving a stale feed or signature.
        /// </summary>
        private static HttpRequestMessage OhneZwischenspeicher(string url)
            => new(HttpMethod.Get, url)
            {
                Headers = { CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true } }
            };

        /// <summary>
        /// Returns 64 lowercase hex characters for the file's SHA-256, reading the file as a stream
        /// rather than loading it whole.
        /// </summary>
        public static string Sha256Hex(string datei)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            using var stream = File.OpenRead(datei);
            return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
        }

        /// <summary>
        /// A null or blank expectation never matches. The expected value is trimmed and lowercased,
        /// so an uppercase digest with a trailing newline still matches.
        /// </summary>
        public static bool Sha256Passt(string datei, string? erwartet)
            => !string.IsNullOrWhiteSpace(erwartet)
               && string.Equals(Sha256Hex(datei), erwartet.Trim().ToLowerInvariant(), StringComparison.Ordinal);

        /// <summary>
        /// Lädt eine Datei mit Fortschritt über eine Zwischendatei, die erst am Ende auf das
        /// Ziel verschoben wird.
        /// <para>
        /// <paramref name="leerlaufFrist"/> (Standard 60 s) ist die längste erlaubte Pause ohne
        /// empfangene Bytes; sie wird nach jeder Lesung neu gesetzt. Läuft sie ab, scheitert der
        /// Abruf mit <see cref="TimeoutException"/>.
        /// </para>
        /// <paramref name="bytes"/> erhält nach jeder Lesung die empfangenen und die gesamten Bytes (0: unbekannt).
        /// </summary>
        public static async Task LadeAsync(HttpClient http, string url, string ziel,
            IProgress<double>? fortschritt, CancellationToken ct,
            TimeSpan? leerlaufFrist = null, Action<long, long>? bytes = null)
        {
            var frist = leerlaufFrist ?? TimeSpan.FromSeconds(60);
            var ordner = Path.GetDirectoryName(ziel);
            if (!string.IsNullOrEmpty(ordner))
            {
                Directory.CreateDirectory(ordner);
            }
            // The side file sits next to the target, so the target is replaced only once the whole
            // body has arrived.
            var teil = ziel + ".teil";
            try
            {
                using var leerlauf = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // ResponseHeadersRead returns once the headers arrive, so the body can be streamed
                // in 80 KiB pieces. The idle timer is not running yet, so the wait for headers is
                // bounded only by ct and the client's own timeout.
                using (var antwort = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false))
                {
                    antwort.EnsureSuccessStatusCode();
                    // A missing Content-Length becomes 0. That turns off percentage reports and
                    // the completeness check below, while byte counts still reach the callback.
                    var gesamt = antwort.Content.Headers.ContentLength ?? 0;
                    using var quelle = await antwort.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                    using var datei = new FileStream(teil, FileMode.Create, FileAccess.Write,
                        FileShare.None, 81920, useAsync: true);
                    var puffer = new byte[81920];
                    long gelesen = 0;
                    leerlauf.CancelAfter(frist);
                    try
                    {
                        int n;
                        while ((n = await quelle.ReadAsync(puffer, leerlauf.Token).ConfigureAwait(false)) > 0)
                        {
                            // Each successful read pushes the deadline out again, so a slow but
                            // steady download never times out; with the default, only 60 s without
                            // data cancels the read. Writes use ct alone, so a slow disk does not
                            // count as idle.
                            leerlauf.CancelAfter(frist);
                            await datei.WriteAsync(puffer.AsMemory(0, n), ct).ConfigureAwait(false);
                            gelesen += n;
                            bytes?.Invoke(gelesen, gesamt);
                            if (gesamt > 0)
                            {
                                fortschritt?.Report((double)gelesen / gesamt * 100d);
                            }
                        }
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // Ein von außen abgebrochener Lauf bleibt ein Abbruch; nur der eigene
                        // Leerlauf wird zur Zeitüberschreitung.
                        throw new TimeoutException(
                            $"Download stand {frist.TotalSeconds:0} s still ({gelesen} Bytes empfangen).");
                    }
                    // Catches a connection that ends early: with 1000 announced bytes and 900
                    // received, the download fails instead of being moved into place.
                    if (gesamt > 0 && gelesen != gesamt)
                    {
                        throw new IOException($"Download unvollständig ({gelesen} von {gesamt} Bytes).");
                    }
                }
                // The move runs after the using block has closed the side file's stream, which was
                // opened with FileShare.None, and the response. Overwrite replaces an older
                // target.
                File.Move(teil, ziel, overwrite: true);
                fortschritt?.Report(100);
            }
            finally
            {
                // Runs on every exit. After success the side file has been moved and no longer
                // exists; after a failure or cancellation the partial file is removed. Errors
                // while deleting are ignored.
                try
                {
                    if (File.Exists(teil))
                    {
                        File.Delete(teil);
                    }
                }
                catch
                {
                    // beim nächsten Lauf wird die Zwischendatei überschrieben
                }
            }
        }
    }
}
