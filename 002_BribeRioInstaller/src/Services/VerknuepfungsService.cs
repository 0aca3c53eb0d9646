using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace BribeRio.Installer.Services
{
    /// <summary>
    /// Desktop- und Startmenü-Verknüpfung sowie der Uninstall-Eintrag
    /// unter HKLM (Apps &amp; Features).
    /// </summary>
    public static class VerknuepfungsService
    {
        public const string UninstallSchluessel = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BribeRio";

        public const string HilfeLink = "https://briberio.example/support";
        public const string InfoLink = "https://briberio.example";
        public const string UpdateInfoLink = "https://briberio.example/updates";
        public const string Herausgeber = "BribeRio";

        public static string DesktopLnkPfad =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "BribeRio.lnk");

        public static string StartMenuLnkPfad =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "BribeRio.lnk");

        // --------------------------------------------------------- Reine Helfer (testbar)

        /// <summary>
        /// Die Registry-Werte des Uninstall-Eintrags. Reine Funktion: kein Registry-
        /// und kein Programm-Zugriff, deshalb gezielt testbar.
        /// </summary>
        /// <param name="appExePfad">Zielpfad der BribeRio.exe.</param>
        /// <param name="installerExePfad">Pfad der Installer-Datei (für den Deinstallationsweg).</param>
        /// <param name="version">Anzuzeigende Version.</param>
        /// <returns>Wertnamen und -werte in der Reihenfolge, in der sie geschrieben werden.</returns>
        public static IReadOnlyList<(string Name, object Wert)> BaueUninstallWerte(
            string appExePfad, string installerExePfad, string version)
        {
            // A path without a directory part gives null here, which becomes an empty
            // InstallLocation.
            var installOrt = Path.GetDirectoryName(appExePfad) ?? "";
            return new List<(string Name, object Wert)>
            {
                ("DisplayName", Herausgeber),
                ("DisplayVersion", version ?? ""),
                ("Publisher", Herausgeber),
                ("DisplayIcon", appExePfad),
                ("InstallLocation", installOrt),
                ("HelpLink", HilfeLink),
                ("URLInfoAbout", InfoLink),
                ("URLUpdateInfo", UpdateInfoLink),
                ("UninstallString", UninstallString(installerExePfad)),
                ("NoModify", 1),
                ("NoRepair", 1),
                // EstimatedSize in KB; ein Richtwert genügt für die Anzeige.
                ("EstimatedSize", 700000),
            };
        }

        /// <summary>UninstallString einheitlich aus dem Installer-Pfad aufbauen.</summary>
        public static string UninstallString(string installerExePfad)
            => $"\"{installerExePfad}\" --deinstallieren";

        /// <summary>
        /// UninstallString des bestehenden Apps-&-Features-Eintrags auf den aktuell
        /// aufgelösten Installer-Pfad ziehen. Gebraucht, wenn der Installer-Pfad
        /// wechselt: der alte Eintrag verwiese sonst auf eine zurückgelassene Kopie.
        /// </summary>
        /// <returns><c>true</c> bei tatsächlicher Korrektur; sonst <c>false</c>.</returns>
        public static bool UninstallStringNachziehen(string installerExePfad)
        {
            if (string.IsNullOrWhiteSpace(installerExePfad)) return false;
            using var k = Registry.LocalMachine.OpenSubKey(UninstallSchluessel, writable: true);
            if (k == null) return false;

            var soll = UninstallString(installerExePfad);
            var ist = k.GetValue("UninstallString") as string;
            // Paths that differ only in case count as equal, so the value is not rewritten and
            // false is returned.
            if (string.Equals(ist, soll, StringComparison.OrdinalIgnoreCase)) return false;

            k.SetValue("UninstallString", soll, RegistryValueKind.String);
            return true;
        }

        /// <summary>
        /// Reine, testbare Sollmenge des Ausbesserings: welche Werte des vorhandenen
        /// Uninstall-Eintrags weichen von der Sollform bei aktueller Fassung ab?
        /// Die Sollform entspricht dem frischen Anlegen; der UninstallString wird
        /// hier nicht behandelt.
        /// </summary>
        /// <param name="vorhanden">Werte des Eintrags (<c>null</c>/leer ⇒ fehlt).</param>
        /// <param name="appExePfad">Aufgelöster App-Pfad.</param>
        /// <param name="dateiVersion">Dateiversion der App.</param>
        public static IReadOnlyList<(string Name, string Wert)> NachzuziehendeWerte(
            Func<string, string?> vorhanden, string appExePfad, string dateiVersion)
        {
            var liste = new List<(string Name, string Wert)>();

            var installOrt = Path.GetDirectoryName(appExePfad) ?? "";
            var ist = vorhanden("InstallLocation");
            // A missing or blank InstallLocation means there is no complete entry to repair, so an
            // empty list is returned and nothing is written.
            if (string.IsNullOrWhiteSpace(ist)) return liste;              // kein offizieller Eintrag
            // Path.Combine(ist, "x") turns the stored install folder into a path of a file inside
            // it, so LiegtIn tests whether that folder lies in this app's folder. When it does
            // not, the entry belongs to another installation and no value is touched.
            if (!AppInstanzWaechter.LiegtIn(Path.Combine(ist, "x"), installOrt))
                return liste;                                              // fremde Produktinstallation – nicht anfassen

            void soll(string name, string wert)
            {
                // Blank target values are skipped. A FileVersion that reads as null or empty
                // therefore leaves DisplayVersion as it is instead of clearing it.
                if (string.IsNullOrWhiteSpace(wert)) return;
                // The comparison is ordinal and case-sensitive. A value that differs only in case
                // is rewritten, unlike the UninstallString check, which ignores case.
                if (!string.Equals(vorhanden(name), wert, StringComparison.Ordinal))
                    liste.Add((name, wert));
            }
            soll("DisplayVersion", dateiVersion);
            soll("Publisher", Herausgeber);
            soll("DisplayIcon", appExePfad);
            soll("HelpLink", HilfeLink);
            soll("URLInfoAbout", InfoLink);
            soll("URLUpdateInfo", UpdateInfoLink);
            return liste;
        }

        /// <summary>
        /// Bestehenden Apps-&-Features-Eintrag auf die Sollform ziehen. Es werden
        /// ausschließlich offizielle Installationsmetadaten korrigiert/ergänzt.
        /// Fremde Einträge werden über <see cref="NachzuziehendeWerte"/> unangetastet gelassen.
        /// </summary>
        /// <returns><c>true</c> bei mindestens einem tatsächlichen Schreibvorgang.</returns>
        public static bool EintragNachziehen(string appExePfad)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(appExePfad) || !File.Exists(appExePfad)) return false;
                var dateiVersion = FileVersionInfo.GetVersionInfo(appExePfad).FileVersion;

                IReadOnlyList<(string Name, string Wert)> soll;
                // The key is opened read-only first. When nothing needs changing, no write access
                // to HKLM is requested.
                using (var lesen = Registry.LocalMachine.OpenSubKey(UninstallSchluessel, writable: false))
                {
                    if (lesen == null) return false;
                    // The key is read through a delegate so NachzuziehendeWerte needs no registry
                    // access and can be tested alone. Values that are not strings read as null and
                    // count as differing.
                    soll = NachzuziehendeWerte(n => lesen.GetValue(n) as string, appExePfad, dateiVersion!);
                }
                if (soll.Count == 0) return false;

                // The key is reopened for writing after the read handle is closed. If it has
                // vanished in the meantime, false is returned without writing.
                using var k = Registry.LocalMachine.OpenSubKey(UninstallSchluessel, writable: true);
                if (k == null) return false;
                foreach (var (name, wert) in soll)
                    k.SetValue(name, wert, RegistryValueKind.String);
                if (soll.Count > 0)
                    InstallerLogService.Info(
                        $"Apps & Features nachgezogen: {string.Join(", ", soll.Select(w => w.Name))} (Fassung {dateiVersion}).");
                return soll.Count > 0;
            }
            catch (Exception ex)
            {
                InstallerLogService.Warn("Apps & Features nicht nachgezogen: " + ex.Message);
                return false;
            }
        }

        // --------------------------------------------------------- Anlegen

        /// <summary>
        /// Legt beide Verknüpfungen und den Uninstall-Eintrag an. Einzelne
        /// Fehlschläge brechen die Einrichtung nicht ab – das Produkt ist dann
        /// bereits zu großen Teilen nutzbar.
        /// </summary>
        /// <remarks>
        /// Der COM-Aufruf verlangt einen Single-Thread-Apartment-Thread. Der Task
        /// startet deshalb einen eigenen STA-Thread und geht ohne <c>Task.Run</c>
        /// (dessen Threads laufen im MTA), unterstützt aber die Abbruchzusage der
        /// Installation: ist der Token schon gesetzt, startet gar kein Thread.
        /// </remarks>
        /// <returns>Erfolg plus eine knappe Meldung für das Protokoll.</returns>
        public static Task<(bool Ok, string Meldung)> AlleAnlegenAsync(
            string appExePfad, string installerExePfad, string version, CancellationToken ct = default)
        {
            // Continuations run asynchronously, so an awaiting caller never continues on the
            // short-lived STA thread that sets the result.
            var tcs = new TaskCompletionSource<(bool, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
            // An already-cancelled token yields a cancelled task at once and starts no thread.
            // Cancellation after the start is not observed.
            if (ct.IsCancellationRequested)
            {
                tcs.SetCanceled(ct);
                return tcs.Task;
            }

            var thread = new Thread(() =>
            {
                try { tcs.SetResult(AlleAnlegen(appExePfad, installerExePfad, version)); }
                catch (Exception ex) { tcs.SetException(ex); }
            })
            { IsBackground = true, Name = "BribeRio Verknuepfungen" };
            // The apartment state can only be set before Start. Setting it afterwards throws.
            thread.SetApartmentState(ApartmentState.STA);        // vor Start setzen
            thread.Start();
            return tcs.Task;
        }

        public static (bool Ok, string Meldung) AlleAnlegen(string appExePfad, string installerExePfad, string version)
        {
            // Each step runs on its own, so one failure does not stop the others. Ok is false only
            // when all three fail. For example, two failures give (true, "teilweise: …").
            var fehler = new List<string>();
            try { ErstelleLnk(DesktopLnkPfad, appExePfad); }
            catch (Exception ex) { fehler.Add("Desktop: " + ex.Message); }
            try { ErstelleLnk(StartMenuLnkPfad, appExePfad); }
            catch (Exception ex) { fehler.Add("Startmenü: " + ex.Message); }
            try { SchreibeUninstallEintrag(appExePfad, installerExePfad, version); }
            catch (Exception ex) { fehler.Add("Apps & Features: " + ex.Message); }

            if (fehler.Count == 0) return (true, "Desktop, Startmenü und Apps & Features angelegt.");
            // With three steps, one or two errors count as partial success.
            if (fehler.Count < 3) return (true, "teilweise: " + string.Join("; ", fehler));
            return (false, string.Join("; ", fehler));
        }

        /// <summary>Legt eine Verknüpfung mit eigener Beschreibung an.</summary>
        public static void LnkAnlegen(string lnkPfad, string zielExe, string beschreibung) => ErstelleLnk(lnkPfad, zielExe, beschreibung);

        private static void ErstelleLnk(string lnkPfad, string zielExe, string beschreibung = "BribeRio – Büroorganisation")
        {
            // The public start-menu or desktop folder may not exist yet, so it is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(lnkPfad)!);
            var shellType = Type.GetTypeFromProgID("WScript.Shell")
                            ?? throw new InvalidOperationException("WScript.Shell nicht verfügbar.");
            dynamic shell = Activator.CreateInstance(shellType)!;
            try
            {
                dynamic lnk = shell.CreateShortcut(lnkPfad);
                lnk.TargetPath = zielExe;
                lnk.WorkingDirectory = Path.GetDirectoryName(zielExe) ?? "";
                // ",0" selects the first icon resource in the exe.
                lnk.IconLocation = zielExe + ",0";
                lnk.Description = beschreibung;
                lnk.Save();
            }
            finally
            {
                // The WScript.Shell COM object is released even when saving fails.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }

        private static void SchreibeUninstallEintrag(string appExePfad, string installerExePfad, string version)
        {
            // CreateSubKey opens an existing key or creates it, so a reinstall overwrites the
            // values in place.
            using var k = Registry.LocalMachine.CreateSubKey(UninstallSchluessel)
                          ?? throw new InvalidOperationException("Registry-Schlüssel nicht anlegbar.");
            foreach (var (name, wert) in BaueUninstallWerte(appExePfad, installerExePfad, version))
            {
                // Only int values are written as DWORD, namely NoModify, NoRepair and
                // EstimatedSize. Everything else is written as REG_SZ, with null becoming "".
                if (wert is int i) k.SetValue(name, i, RegistryValueKind.DWord);
                else k.SetValue(name, wert?.ToString() ?? "", RegistryValueKind.String);
            }
        }
    }
}
