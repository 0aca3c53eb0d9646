/*
 * Installs the offline validator bundle on demand and reports which version is present.
 * EnsureInstalledAsync fetches the manifest and returns early when the marker version matches and
 * the runtime, jar and scenario files exist. Otherwise it downloads the bundle to a temp zip with
 * progress reports, checks its SHA-256, extracts it into a temporary folder under the root and
 * moves that folder into place. The installed.json marker is rewritten only after the move, so a
 * failed download, hash check or extraction leaves the previous marker untouched.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Services.ERechnung
{
    /// <summary>Lädt das Prüfmodul bei Bedarf nach und prüft SHA-256, bevor es entpackt wird.</summary>
    public static class XRechnungValidatorInstaller
    {
        /// <summary>Installierte Version aus <c>installed.json</c>, <c>null</c> wenn nicht installiert.</summary>
        public static string? GetInstalledVersion() => ReadInstalledVersionFrom(XRechnungValidatorPaths.InstalledMarker);

        /// <summary>Prüfmodul komplett vorhanden? (Marker + erwartete Binaries.)</summary>
        public static bool IsInstalled()
        {
            // A marker alone is not enough: if the expected files are gone, the module counts as
            // not installed, which makes EnsureInstalledAsync reinstall it.
            var v = GetInstalledVersion();
            return !string.IsNullOrEmpty(v)
                   && File.Exists(XRechnungValidatorPaths.JavaExe(v!))
                   && File.Exists(XRechnungValidatorPaths.Jar(v!))
                   && File.Exists(XRechnungValidatorPaths.ScenariosXml(v!));
        }

        /// <summary>Testbare Kern-Variante: Marker über einen Pfad lesen.</summary>
        public static string? ReadInstalledVersionFrom(string markerPath)
        {
            // Any read or parse failure, including a version property that is not a string, yields
            // null, so callers treat the module as not installed.
            try
            {
                if (!File.Exists(markerPath))
                {
                    return null;
                }

                using var doc = JsonDocument.Parse(File.ReadAllText(markerPath));
                return doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>SHA-256 der Datei mit dem erwarteten Wert vergleichen (Groß-/Kleinschreibung egal).</summary>
        public static bool Sha256Matches(string filePath, string expectedHex)
        {
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(filePath);
            // Convert.ToHexString returns uppercase, so both sides are lowercased, and the
            // expected value is trimmed before the ordinal comparison.
            var actual = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
            return string.Equals(actual, expectedHex?.Trim().ToLowerInvariant(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Stellt sicher, dass die laut Manifest aktuelle Version installiert ist: Manifest holen, bei
        /// Bedarf herunterladen (Fortschritt), SHA-256 prüfen, entpacken, Marker schreiben.
        /// Idempotent: tut nichts, wenn die Zielversion schon liegt.
        /// </summary>
        public static async Task EnsureInstalledAsync(IProgress<DownloadProgress>? progress, CancellationToken ct, HttpClient? http = null)
        {
            // Only a client created here is disposed; a caller-supplied HttpClient stays usable
            // after the call.
            var ownHttp = http == null;
            http ??= new HttpClient();
            try
            {
                var manifestJson = await http.GetStringAsync(XRechnungValidatorPaths.ManifestUrl, ct);
                ValidatorBundleManifest manifest = ValidatorBundleManifest.Parse(manifestJson);

                // The manifest is fetched even when something is installed, so a differing
                // manifest version triggers a fresh install.
                if (GetInstalledVersion() == manifest.Version && IsInstalled())
                {
                    return; // Marker vorhanden + Zieldateien existieren
                }

                Directory.CreateDirectory(XRechnungValidatorPaths.RootDir);
                // A GUID name keeps concurrent runs from writing to the same temp zip.
                var tmpZip = Path.Combine(Path.GetTempPath(), $"xrval-{Guid.NewGuid():N}.zip");

                try
                {
                    await DownloadWithProgressAsync(http, manifest.BundleUrl, tmpZip, manifest.SizeBytes, progress, ct);

                    // The hash is checked before extraction, so a mismatching archive is never
                    // unpacked; the outer finally still deletes it.
                    if (!Sha256Matches(tmpZip, manifest.Sha256))
                    {
                        throw new InvalidDataException("Download beschädigt (SHA-256 stimmt nicht).");
                    }

                    // Extracting into a folder under the same root keeps the final Move on one
                    // volume and leaves the target untouched if extraction fails.
                    var tmpDir = Path.Combine(XRechnungValidatorPaths.RootDir, ".tmp-" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        ZipFile.ExtractToDirectory(tmpZip, tmpDir);
                        var target = XRechnungValidatorPaths.VersionDir(manifest.Version);
                        if (Directory.Exists(target))
                        {
                            // Directory.Move fails when the target exists, so an older copy of the
                            // same version is deleted first.
                            Directory.Delete(target, true);
                        }

                        Directory.Move(tmpDir, target);
                    }
                    finally
                    {
                        if (Directory.Exists(tmpDir))
                        {
                            try { Directory.Delete(tmpDir, true); } catch { /* Aufräumen ist best effort */ }
                        }
                    }

                    File.WriteAllText(
                        XRechnungValidatorPaths.InstalledMarker,
                        JsonSerializer.Serialize(new { version = manifest.Version }));
                }
                finally
                {
                    if (File.Exists(tmpZip))
                    {
                        try { File.Delete(tmpZip); } catch { /* best effort */ }
                    }
                }
            }
            finally
            {
                if (ownHttp)
                {
                    http.Dispose();
                }
            }
        }

        private static async Task DownloadWithProgressAsync(HttpClient http, string url, string destFile, long totalHint, IProgress<DownloadProgress>? progress, CancellationToken ct)
        {
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            // The Content-Length header takes precedence over the manifest size; if neither is
            // known, Total is 0 and Percent stays 0.
            var total = resp.Content.Headers.ContentLength ?? totalHint;

            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(destFile);

            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            {
                await dst.WriteAsync(buffer, 0, read, ct);
                received += read;
                // Progress is reported after every chunk written, so a 1,000,000-byte bundle read
                // in chunks of up to 81920 bytes produces at least 13 reports.
                progress?.Report(new DownloadProgress { Received = received, Total = total });
            }
        }
    }
}
