/*
 * Runs the installed validator as a Java process over one or more XML invoices and turns its
 * reports into results. ValidateManyAsync copies the inputs into a fresh work folder as inv_0.xml,
 * inv_1.xml and so on, and starts one process for all of them. It then reads inv_i-report.xml for
 * each index and parses it with VarlReportParser; ValidateAsync is the single-file case. Before
 * each run, old work folders under the temp directory are removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Services.ERechnung
{
    /// <summary>Ruft das offline-Java-Prüfmodul auf und liest den Prüfbericht.</summary>
    public sealed class XRechnungValidatorService
    {
        /// <summary>
        /// This reflects the installer's marker and file checks, not a trial start of the runtime.
        /// </summary>
        public static bool IsAvailable => XRechnungValidatorInstaller.IsInstalled();

        public async Task<XRechnungValidationResult> ValidateAsync(string xmlPath, CancellationToken ct = default)
        {
            IReadOnlyList<XRechnungValidationResult> results = await ValidateManyAsync(new[] { xmlPath }, ct);
            // One path in means one result out, so index 0 is always present.
            return results[0];
        }

        public async Task<IReadOnlyList<XRechnungValidationResult>> ValidateManyAsync(IReadOnlyList<string> xmlPaths, CancellationToken ct = default)
        {
            if (xmlPaths == null || xmlPaths.Count == 0)
            {
                return Array.Empty<XRechnungValidationResult>();
            }

            // This check runs before any file work, so a missing install throws without creating a
            // work folder.
            var version = XRechnungValidatorInstaller.GetInstalledVersion()
                          ?? throw new InvalidOperationException("XRechnung-Prüfmodul ist nicht installiert.");

            // Arbeitsverzeichnis unter %TEMP%\BribeRio\xrval
            var baseDir = Path.Combine(Path.GetTempPath(), "BribeRio", "xrval");
            TryCleanupStaleWorkDirs(baseDir);
            var work = Path.Combine(baseDir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);

            var inputNames = new string[xmlPaths.Count];
            for (int i = 0; i < xmlPaths.Count; i++)
            {
                // Fixed index-based names tie each report back to its input, so two inputs with
                // the same file name still get separate reports.
                var fileName = $"inv_{i}.xml";
                inputNames[i] = fileName;
                File.Copy(xmlPaths[i], Path.Combine(work, fileName), true);
            }

            var (stdout, stderr) = await RunValidatorAsync(version, work, inputNames, ct);

            var results = new XRechnungValidationResult[xmlPaths.Count];
            for (int i = 0; i < xmlPaths.Count; i++)
            {
                var reportXmlPath = Path.Combine(work, $"inv_{i}-report.xml");
                var reportHtmlPath = Path.Combine(work, $"inv_{i}-report.html");

                // A missing report aborts the whole batch, and the exception carries the
                // validator's stderr and stdout for diagnosis.
                if (!File.Exists(reportXmlPath))
                {
                    throw new InvalidOperationException(
                        $"Kein Prüfbericht für Eingabe {i + 1}/{xmlPaths.Count} erzeugt.\n{stderr}\n{stdout}");
                }

                var xml = await File.ReadAllTextAsync(reportXmlPath, ct);
                // The HTML report is optional; an empty path means it was not found.
                results[i] = VarlReportParser.Parse(xml, reportXmlPath, File.Exists(reportHtmlPath) ? reportHtmlPath : "", xmlPaths[i]);
            }

            return results;
        }

        private static async Task<(string stdout, string stderr)> RunValidatorAsync(string version, string work, IReadOnlyList<string> inputNames, CancellationToken ct)
        {
            var psi = new ProcessStartInfo
            {
                FileName = XRechnungValidatorPaths.JavaExe(version),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = work,
            };

            // Reports are written to the work folder given after -o, which is where
            // ValidateManyAsync looks for them.
            psi.ArgumentList.Add("-jar");
            psi.ArgumentList.Add(XRechnungValidatorPaths.Jar(version));
            psi.ArgumentList.Add("-r"); psi.ArgumentList.Add(XRechnungValidatorPaths.ConfigDir(version));
            psi.ArgumentList.Add("-s"); psi.ArgumentList.Add(XRechnungValidatorPaths.ScenariosXml(version));
            psi.ArgumentList.Add("-h");
            psi.ArgumentList.Add("-o"); psi.ArgumentList.Add(work);
            foreach (var name in inputNames)
            {
                psi.ArgumentList.Add(Path.Combine(work, name));
            }

            using var proc = new Process { StartInfo = psi };
            proc.Start();

            // Both streams are read before waiting, so the process cannot stall on a full
            // redirected pipe that nobody drains.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();

            // Prüfzeit skaliert mit der Zahl der Eingaben (höchstens 600 s).
            var timeout = TimeSpan.FromSeconds(Math.Min(600, 60 + 10 * inputNames.Count));
            // The linked source fires on either the caller's token or the time limit; for example,
            // 3 inputs allow 60 + 30 = 90 s, and 54 or more inputs reach the 600 s cap.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            try
            {
                await proc.WaitForExitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The exception filter lets caller cancellation propagate unchanged; only the
                // timeout kills the process tree and becomes a TimeoutException.
                try { proc.Kill(entireProcessTree: true); } catch { /* best effort */ }
                throw new TimeoutException("Die Validierung hat das Zeitlimit überschritten.");
            }

            // These tasks are awaited only after the process exits, so the full output is
            // available for error messages.
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            return (stdout, stderr);
        }

        // >6 h alte Arbeitsordner aufräumen (best effort)
        private static void TryCleanupStaleWorkDirs(string baseDir)
        {
            try
            {
                if (!Directory.Exists(baseDir))
                {
                    return;
                }

                // A folder whose age cannot be read or that cannot be deleted is skipped by the
                // inner catch, so one stuck folder does not stop the rest.
                var cutoff = DateTime.UtcNow.AddHours(-6);
                foreach (var dir in Directory.GetDirectories(baseDir))
                {
                    try
                    {
                        if (Directory.GetLastWriteTimeUtc(dir) < cutoff)
                        {
                            Directory.Delete(dir, true);
                        }
                    }
                    catch
                    {
                        // best effort
                    }
                }
            }
            catch
            {
                // best effort
            }
        }
    }
}
