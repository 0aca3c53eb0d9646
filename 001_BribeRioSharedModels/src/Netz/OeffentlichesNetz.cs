/*
 * Builds HTTP handlers that open each new connection through their own callback and never through
 * a proxy. The callback checks the host name, resolves it, keeps only public addresses and dials
 * them one after another. Handler plugs VerbindenAsync into a SocketsHttpHandler. VerbindenAsync
 * uses IstOeffentlicherName and IstOeffentlich to refuse local targets, Abwechselnd to order the
 * candidates, and Netzweg for resolving, dialing, the per-address limit and the proxy lookup.
 * Failures become an HttpRequestException carrying one of the messages below, chosen by
 * Unerreichbar. A cancel from the caller is kept apart from the internal timeouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Netz;

/// <summary>
/// Verbindungen zu fremden Websites: immer durch das <b>öffentliche</b> Netz –
/// niemals durch einen Proxy.
/// </summary>
public static class OeffentlichesNetz
{
    /// <summary>
    /// Thrown directly by VerbindenAsync when the name or all resolved addresses are not public,
    /// without the proxy check.
    /// </summary>
    public const string Abgelehnt =
        "Die Adresse zeigt nicht ins öffentliche Internet – Bilder holt BribeRio nur von öffentlichen https-Adressen.";
    /// <summary>
    /// Replaces the specific reason whenever a system proxy is set for the server, because a direct
    /// failure is then expected.
    /// </summary>
    public const string NichtDirektErreichbar =
        "Der Bildserver ist von diesem PC aus nicht direkt erreichbar – BribeRio holt fremde Bilder nie über einen Proxy.";
    public const string NameNichtGefunden =
        "Der Name des Bildservers wurde nicht gefunden – die Adresse stimmt nicht, oder der PC ist nicht mit dem Internet verbunden.";
    public const string VerbindungAbgelehnt =
        "Der Bildserver lehnt die Verbindung ab – unter dieser Adresse nimmt er keine Anfragen an.";
    public const string NichtErreichbar =
        "Der Bildserver ist von diesem PC aus nicht erreichbar – er antwortet nicht, oder es gibt keinen Weg dorthin.";

    /// <summary>
    /// Added on top of the callback's own deadline, so ConnectTimeout still leaves time for the TLS
    /// handshake; with the default 15 s it becomes 20 s.
    /// </summary>
    internal static readonly TimeSpan TlsReserve = TimeSpan.FromSeconds(5);

    public static SocketsHttpHandler Handler(TimeSpan? verbindungsfrist = null) =>
        Handler(verbindungsfrist, Netzweg.Standard);

    /// <summary>Mit austauschbarem Netzweg.</summary>
    internal static SocketsHttpHandler Handler(TimeSpan? verbindungsfrist, Netzweg weg)
    {
        ArgumentNullException.ThrowIfNull(weg);
        // The same deadline also bounds name resolution plus all address attempts inside
        // VerbindenAsync.
        var frist = verbindungsfrist ?? TimeSpan.FromSeconds(15);
        // The callback runs for every new pooled connection, including those opened for redirect
        // targets, so each target passes the same checks; the five-minute lifetime forces
        // reconnects, which resolve and check the name again.
        return new()
        {
            // Niemals ein Systemproxy.
            UseProxy             = false,
            AllowAutoRedirect    = true,
            MaxAutomaticRedirections = 5,
            ConnectTimeout       = frist + TlsReserve,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            ConnectCallback = (kontext, ct) =>
                VerbindenAsync(kontext.DnsEndPoint, kontext.InitialRequestMessage?.RequestUri?.Scheme, weg, frist, ct)
        };
    }

    /// <summary>Ob für dieses Ziel ein Proxy eingetragen ist.</summary>
    internal static bool ProxyFuer(System.Net.IWebProxy proxy, Uri ziel)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        if (proxy is null) return false;
        try
        {
            if (proxy.IsBypassed(ziel)) return false;
            var weg = proxy.GetProxy(ziel);
            // If GetProxy returns null or the target itself, the request would go direct, so only
            // a different address counts as a proxy.
            return weg is not null && weg != ziel;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false; // ein kaputter Proxy-Eintrag darf kein Bild verhindern
        }
    }

    /// <summary>
    /// Übersetzt einen Verbindungsfehler in eine kurze <c>HttpRequestException</c> mit der
    /// passenden Erklärung. Die Ursache bleibt als <c>InnerException</c> erhalten.
    /// </summary>
    private static HttpRequestException Unerreichbar(Fehlschlag art, Exception ursache, System.Net.DnsEndPoint ziel, string? schema, Netzweg weg) =>
        new(ProxyFuerZiel(ziel, schema, weg)
                ? NichtDirektErreichbar
                : art switch
                {
                    Fehlschlag.Name      => NameNichtGefunden,
                    Fehlschlag.Abgelehnt => VerbindungAbgelehnt,
                    _                    => NichtErreichbar
                }, ursache);

    /// <summary>Ob für den Bildserver ein Proxy eingetragen ist.</summary>
    private static bool ProxyFuerZiel(System.Net.DnsEndPoint ziel, string? schema, Netzweg weg)
    {
        Uri url;
        try
        {
            url = new UriBuilder(string.IsNullOrEmpty(schema) ? Uri.UriSchemeHttps : schema, ziel.Host, ziel.Port).Uri;
        }
        catch (Exception ex) when (ex is UriFormatException or ArgumentException)
        {
            return false; // ein Name, aus dem sich keine Adresse bauen läßt
        }
        // The lookup goes through the Netzweg, so it can be swapped together with resolving and
        // dialing.
        return weg.ProxyEingetragen(url);
    }

    private static async ValueTask<Stream> VerbindenAsync(
        System.Net.DnsEndPoint ziel, string? schema, Netzweg weg, TimeSpan frist, CancellationToken ct)
    {
        var name = ziel.Host;
        // Checked before any lookup, so single-label names and local suffixes never reach
        // Aufloesen.
        if (!IstOeffentlicherName(name)) throw new HttpRequestException(Abgelehnt);

        // One deadline covers resolving and all attempts together, and it is linked to the
        // caller's token so either one can stop the work.
        using var gesamt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        gesamt.CancelAfter(frist);

        System.Net.IPAddress[] adressen;
        if (System.Net.IPAddress.TryParse(name, out var roh))
            adressen = [roh]; // feste IP – schon oben geprüft
        else
            try { adressen = await weg.Aufloesen(name, gesamt.Token).ConfigureAwait(false); }
            catch (System.Net.Sockets.SocketException ex) { throw Unerreichbar(Fehlschlag.Name, ex, ziel, schema, weg); }
            catch (OperationCanceledException ex)
            { if (ct.IsCancellationRequested) throw new OperationCanceledException(ex.Message, ex, ct);
              // A cancel that did not come from the caller is the internal deadline, so it is
              // reported as an unreachable server, not as a cancelled request.
              throw Unerreichbar(Fehlschlag.Stumm, ex, ziel, schema, weg); }

        // The addresses are checked again because a public name can resolve to private ones; the
        // code then dials these checked IPEndPoints, not the name.
        var kandidaten = adressen.Where(IstOeffentlich).ToArray();
        if (kandidaten.Length == 0) throw new HttpRequestException(Abgelehnt);
        var reihe = Abwechselnd(kandidaten);

        Exception? fehler = null;
        // The loop also ends when the overall deadline runs out between attempts.
        for (var i = 0; i < reihe.Count && !gesamt.IsCancellationRequested; i++)
        {
            using var einzel = CancellationTokenSource.CreateLinkedTokenSource(gesamt.Token);
            // Every address but the last gets the short Einzelfrist; the last gets what remains.
            // Example with three addresses, 15 s and 4 s: two silent addresses use 8 s, leaving up
            // to 7 s for the third.
            if (i < reihe.Count - 1) einzel.CancelAfter(weg.Einzelfrist);
            try
            {
                return await weg.Verbinden(new System.Net.IPEndPoint(reihe[i], ziel.Port), einzel.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                fehler = ex; // diese Adresse antwortet nicht rechtzeitig – nächste Adresse versuchen
            }
            catch (OperationCanceledException ex)
            {
                // Only the caller's cancel is passed on as a cancel, and it is rethrown bound to
                // the caller's token.
                throw new OperationCanceledException(ex.Message, ex, ct);
            }
            catch (Exception ex) when (ex is System.Net.Sockets.SocketException or IOException)
            {
                fehler = ex; // diese Adresse hat Probleme – mit den übrigen weiter
            }
        }
        // Only the last recorded error sets the reason: a refused connection is reported as
        // refused, and anything else, timeouts included, as unreachable.
        throw Unerreichbar(fehler is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.ConnectionRefused }
                              ? Fehlschlag.Abgelehnt : Fehlschlag.Stumm,
                          fehler!, ziel, schema, weg);
    }

    private static async ValueTask<Stream> SocketVerbindenAsync(System.Net.IPEndPoint ziel, CancellationToken ct)
    {
        var stecker = new System.Net.Sockets.Socket(ziel.AddressFamily, System.Net.Sockets.SocketType.Stream,
            System.Net.Sockets.ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await stecker.ConnectAsync(ziel, ct).ConfigureAwait(false);
            // The stream owns the socket, so disposing the stream closes it; if the connect fails,
            // no stream exists yet and the catch disposes the socket itself.
            return new System.Net.Sockets.NetworkStream(stecker, ownsSocket: true);
        }
        catch { stecker.Dispose(); throw; }
    }

    /// <summary>
    /// Sortiert Adressen so, daß die Adressfamilien abwechseln – beginnend mit der Familie
    /// der ersten Adresse.
    /// </summary>
    internal static IReadOnlyList<System.Net.IPAddress> Abwechselnd(IReadOnlyList<System.Net.IPAddress> adressen)
    {
        ArgumentNullException.ThrowIfNull(adressen);
        // Zero or one address comes back unchanged, as the same list instance.
        if (adressen.Count < 2) return adressen;
        var erste = adressen[0].AddressFamily;
        var ausErster = new Queue<System.Net.IPAddress>(adressen.Where(a => a.AddressFamily == erste));
        var anderer = new Queue<System.Net.IPAddress>(adressen.Where(a => a.AddressFamily != erste));
        var reihe = new List<System.Net.IPAddress>(adressen.Count);
        // Each round takes one address from each family while both have some left, then the rest
        // in order; e.g. [6a, 6b, 6c, 4a] becomes 6a, 4a, 6b, 6c.
        while (ausErster.Count > 0 || anderer.Count > 0)
        {
            if (ausErster.Count > 0) reihe.Add(ausErster.Dequeue());
            if (anderer.Count  > 0) reihe.Add(anderer.Dequeue());
        }
        return reihe;
    }

    /// <summary>Ein Name, der auf diesen PC zeigen könnte, ist <b>kein</b> öffentliches Netz.</summary>
    public static bool IstOeffentlicherName(string? host)
    {
        // Spaces, trailing root dots and IPv6 brackets are removed and the case is folded, so
        // "[::1]" and "LOCALHOST." are both rejected.
        var name = (host ?? "").Trim().TrimEnd('.').Trim('[', ']').ToLowerInvariant();
        if (name.Length == 0) return false;
        if (System.Net.IPAddress.TryParse(name, out var ip)) return IstOeffentlich(ip);
        if (!name.Contains('.')) return false; // einzelner Name – meist im privaten Netz
        // Entries with a leading dot match as a suffix, and localhost only matches exactly; e.g.
        // nas.home.arpa and printer.lan are rejected, while example.org passes.
        return !new[] { "localhost", ".localhost", ".local", ".internal", ".intranet", ".lan",
                        ".home", ".home.arpa", ".corp", ".localdomain" }
           .Any(e => e.StartsWith('.') ? name.EndsWith(e, StringComparison.Ordinal) : name == e);
    }

    /// <summary>
    /// Liegt diese Adresse im öffentlichen Netz – also nicht Loopback, Link-Lokal, privates Netz,
    /// Multicast, …?
    /// </summary>
    public static bool IstOeffentlich(System.Net.IPAddress adresse)
    {
        ArgumentNullException.ThrowIfNull(adresse);
        if (adresse.IsIPv4MappedToIPv6) adresse = adresse.MapToIPv4();
        if (System.Net.IPAddress.IsLoopback(adresse)) return false;
        switch (adresse.AddressFamily)
        {
            case System.Net.Sockets.AddressFamily.InterNetwork:
            {
                var o = adresse.GetAddressBytes();
                if (o[0] == 0 || o[0] == 10 || o[0] == 127) return false;          // 0/8, privat, Loopback
                if (o[0] == 100 && o[1] is >= 64 and < 128) return false;          // CGNAT
                if (o[0] == 169 && o[1] == 254) return false;                      // Link-Lokal
                if (o[0] == 172 && o[1] is >= 16 and < 32) return false;           // privat
                if (o[0] == 192 && o[1] == 168) return false;                      // privat
                if (o[0] == 192 && o[1] == 0 && o[2] == 0) return false;           // IETF
                if (o[0] == 198 && o[1] is 18 or 19) return false;                 // Benchmarking
                // Everything from 224 upward is excluded: multicast and the 240/4 block, including
                // 255.255.255.255.
                return o[0] < 224;                                                  // < Multicast
            }
            case System.Net.Sockets.AddressFamily.InterNetworkV6:
            {
                if (adresse.Equals(System.Net.IPAddress.IPv6Any) ||
                    adresse.Equals(System.Net.IPAddress.IPv6None)) return false;   // ::
                if (adresse.IsIPv6LinkLocal || adresse.IsIPv6SiteLocal || adresse.IsIPv6Multicast) return false;
                var o = adresse.GetAddressBytes();
                // Masking the lowest bit matches both fc and fd as the first byte, i.e. fc00::/7.
                if ((o[0] & 0xFE) == 0xFC) return false;                            // Unique-Local
                // NAT64 (64:ff9b::): es zählt die eingebettete IPv4-Adresse
                if (o[0] == 0x00 && o[1] == 0x64 && o[2] == 0xFF && o[3] == 0x9B)
                    return IstOeffentlich(new System.Net.IPAddress(o[12..]));
                return true;
            }
            default: return false;
        }
    }

    /// <summary>Netzweg eines Senders.</summary>
    internal sealed record Netzweg(
        Func<string, CancellationToken, Task<System.Net.IPAddress[]>> Aufloesen,
        Func<System.Net.IPEndPoint, CancellationToken, ValueTask<Stream>> Verbinden,
        TimeSpan Einzelfrist)
    {
        /// <summary>
        /// Defaults to the system proxy that HttpClient would use; it only chooses the error
        /// message, never the route.
        /// </summary>
        public Func<Uri, bool> ProxyEingetragen { get; init; }
            = ziel => ProxyFuer(HttpClient.DefaultProxy, ziel);

        /// <summary>
        /// Uses the system DNS and real TCP sockets, with four seconds per address before moving
        /// on; the public Handler overload always uses this.
        /// </summary>
        public static Netzweg Standard { get; } = new(
            Aufloesen: System.Net.Dns.GetHostAddressesAsync,
            Verbinden: SocketVerbindenAsync,
            Einzelfrist: TimeSpan.FromSeconds(4));
    }

    /// <summary>
    /// Unerreichbar maps these to messages: Name for failed resolution, Abgelehnt for a refused
    /// connection, Stumm for timeouts and other failures.
    /// </summary>
    private enum Fehlschlag
    {
        Name,
        Abgelehnt,
        Stumm
    }
}
