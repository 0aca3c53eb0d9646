/*
 * Keeps a copy of the running installer at a fixed path under Program Files, decides whether that
 * copy is current, and records it for the system. Sichern gathers file facts (existence, content
 * hash, file version) and lets Entscheide pick one of three outcomes. When the outcome is a copy,
 * Sichern writes through a temporary file, and every failure becomes a result naming the path to
 * use instead. ImApplyModusAblegen chains Sichern and logging. When the result points at the
 * stable path, it then calls RegistryEintragen, which writes the path to the registry, lifts
 * pending delete-at-restart entries for the stable folder and updates the uninstall string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;
using BribeRio.SharedModels.Update;

namespace BribeRio.Installer.Services;

public static class InstallerAblage
{
    public const string OrdnerName = "BribeRio Installer";
    public const string ExeName = "BribeRio.Installer.exe";
    public const string RegistrySchluessel = @"SOFTWARE\BribeRio";

    public static string StabilerPfad(string programFiles) =>
        Path.Combine(programFiles, OrdnerName, ExeName);

    public static string StabilerPfad() =>
        StabilerPfad(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

    /// <summary>
    /// Blank input, or a path that GetFullPath rejects, gives false instead of an exception; after
    /// full-path normalisation the comparison ignores case, so "C:\X\..\Y\a.exe" matches
    /// "c:\y\A.EXE".
    /// </summary>
    public static bool GleicherPfad(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;
        try
        {
            return string.Equals(Path.GetFullPath(a.Trim()), Path.GetFullPath(b.Trim()),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins: no running path, already running from the
    /// stable path, not a single-file build, identical content, stable version newer per
    /// VersionsVergleich.IstNeuer. Everything else leads to Kopieren, including an absent stable
    /// copy and a stable copy of older or equal version with different content.
    /// </summary>
    public static InstallerAblageEntscheidung Entscheide(string? laufenderPfad, string stabilerPfad,
        bool laeuftAlsEinzeldatei, bool stabilVorhanden, bool gleicherInhalt,
        string? laufendeVersion, string? stabileVersion)
    {
        if (string.IsNullOrWhiteSpace(laufenderPfad))
            return InstallerAblageEntscheidung.LaufendenPfadNutzen;
        if (GleicherPfad(laufenderPfad, stabilerPfad))
            return InstallerAblageEntscheidung.StabilenPfadNutzen;
        if (!laeuftAlsEinzeldatei)
            return InstallerAblageEntscheidung.LaufendenPfadNutzen;
        if (stabilVorhanden && gleicherInhalt)
            return InstallerAblageEntscheidung.StabilenPfadNutzen;
        if (stabilVorhanden && VersionsVergleich.IstNeuer(stabileVersion, laufendeVersion))
            return InstallerAblageEntscheidung.StabilenPfadNutzen;
        return InstallerAblageEntscheidung.Kopieren;
    }

    public static InstallerAblageErgebnis Sichern(string? laufenderPfad, string stabilerPfad,
        bool laeuftAlsEinzeldatei)
    {
        try
        {
            var vorhanden = File.Exists(stabilerPfad);
            // A running path that no longer exists as a file is passed to Entscheide as null,
            // which yields LaufendenPfadNutzen.
            var laufendeDatei = !string.IsNullOrWhiteSpace(laufenderPfad) && File.Exists(laufenderPfad);
            // Hashing is skipped when both paths name the same file, since Entscheide already
            // returns StabilenPfadNutzen for that case.
            var gleicherInhalt = vorhanden && laufendeDatei
                && !GleicherPfad(laufenderPfad, stabilerPfad)
                && GleicherInhalt(laufenderPfad!, stabilerPfad);
            var entscheidung = Entscheide(
                laufendeDatei ? laufenderPfad : null, stabilerPfad, laeuftAlsEinzeldatei,
                vorhanden, gleicherInhalt,
                laufendeDatei ? Fassung(laufenderPfad!) : null,
                vorhanden ? Fassung(stabilerPfad) : null);

            switch (entscheidung)
            {
                case InstallerAblageEntscheidung.LaufendenPfadNutzen:
                    return new InstallerAblageErgebnis(laufenderPfad ?? "", false,
                        "Installer wird nicht abgelegt (kein Einzeldatei-Setup).", false);
                case InstallerAblageEntscheidung.StabilenPfadNutzen:
                    return new InstallerAblageErgebnis(stabilerPfad, false,
                        "Abgelegter Installer ist aktuell.", false);
            }

            // The copy goes to a side file first and only then replaces the stable file, so a
            // failed copy leaves an existing stable file untouched.
            var temp = stabilerPfad + ".neu";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(stabilerPfad)!);
                File.Copy(laufenderPfad!, temp, true);
                File.Move(temp, stabilerPfad, true);
                return new InstallerAblageErgebnis(stabilerPfad, true,
                    $"Installer abgelegt: {stabilerPfad}", false);
            }
            catch (Exception ex)
            {
                // Cleanup errors are swallowed so the original exception decides the result; an
                // existing stable file is preferred as fallback, otherwise the running path stays
                // in use, and both failure results set the last flag.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                if (File.Exists(stabilerPfad))
                    return new InstallerAblageErgebnis(stabilerPfad, false,
                        $"Installer nicht neu abgelegt ({ex.GetType().Name}: {ex.Message}) – "
                        + $"es gilt die abgelegte Fassung {stabilerPfad}.", true);
                return new InstallerAblageErgebnis(laufenderPfad!, false,
                    $"Installer nicht abgelegt ({ex.GetType().Name}: {ex.Message}) – "
                    + $"es bleibt beim Pfad {laufenderPfad}.", true);
            }
        }
        catch (Exception ex)
        {
            // Reached when anything before the copy step throws; the stable file is still used if
            // it can be seen to exist.
            var stabilVorhanden = false;
            try { stabilVorhanden = File.Exists(stabilerPfad); } catch { }
            return stabilVorhanden
                ? new InstallerAblageErgebnis(stabilerPfad, false,
                    $"Ablage nicht prüfbar ({ex.Message}) – es gilt die abgelegte Fassung {stabilerPfad}.", true)
                : new InstallerAblageErgebnis(laufenderPfad ?? "", false,
                    "Ablage nicht prüfbar: " + ex.Message, true);
        }
    }

    [SupportedOSPlatform("windows")]
    public static void RegistryEintragen(string pfad)
    {
        if (string.IsNullOrWhiteSpace(pfad))
            return;
        // Each of the three steps has its own try block, so a failed registry write does not stop
        // the other two.
        try
        {
            using var schluessel = Registry.LocalMachine.CreateSubKey(RegistrySchluessel);
            schluessel?.SetValue("InstallerPath", pfad, RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("InstallerPath konnte nicht in die Registry geschrieben werden", ex);
        }

        try
        {
            // Returns 0 unless pfad is the stable path; delete-at-restart entries queued for the
            // stable folder would otherwise remove the installer just recorded here at the next
            // restart.
            var aufgehoben = LoeschVormerkungenAufheben(pfad, StabilerPfad(), LoeschVormerkungen.Maschine);
            if (aufgehoben > 0)
                InstallerLogService.Info(
                    $"{aufgehoben} Löschvormerkung(en) für den abgelegten Installer aufgehoben "
                    + "(Deinstallation vor dem Neustart).");
        }
        catch (Exception ex)
        {
            InstallerLogService.Warn("Löschvormerkungen nicht geprüft: " + ex.Message);
        }

        try
        {
            if (VerknuepfungsService.UninstallStringNachziehen(pfad))
                InstallerLogService.Info("UninstallString nachgezogen: " + pfad);
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("UninstallString nicht nachgezogen", ex);
        }
    }

    [SupportedOSPlatform("windows")]
    public static InstallerAblageErgebnis? ImApplyModusAblegen(string? laufenderPfad, string stabilerPfad,
        bool laeuftAlsEinzeldatei, Action<string>? eintragen = null)
    {
        try
        {
            // Null tells the caller that no placement was attempted, because the running path is
            // unknown or already the stable one.
            if (string.IsNullOrWhiteSpace(laufenderPfad) || GleicherPfad(laufenderPfad, stabilerPfad))
                return null;
            var ergebnis = Sichern(laufenderPfad, stabilerPfad, laeuftAlsEinzeldatei);
            ergebnis.Protokollieren();
            // True after a fresh copy and also when an existing stable file is kept or used as
            // fallback; the eintragen delegate can replace the registry step.
            if (GleicherPfad(ergebnis.Pfad, stabilerPfad))
                (eintragen ?? RegistryEintragen)(stabilerPfad);
            return ergebnis;
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("Installer-Ablage im Apply-Modus fehlgeschlagen", ex);
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    public static int LoeschVormerkungenAufheben(string pfad, string stabilerPfad,
        LoeschVormerkungen.Speicher speicher)
    {
        if (!GleicherPfad(pfad, stabilerPfad))
            return 0;
        // The pending entries are matched against the folder, not the single file, via
        // LoeschVormerkungen.LiegtIn.
        var ordner = Path.GetDirectoryName(Path.GetFullPath(stabilerPfad));
        return string.IsNullOrWhiteSpace(ordner) ? 0 : LoeschVormerkungen.Aufheben(ordner, speicher);
    }

    private static bool GleicherInhalt(string a, string b)
    {
        try
        {
            // Comparing lengths first avoids hashing files of differing size; any read error
            // counts as different content, which can lead to a copy.
            if (new FileInfo(a).Length != new FileInfo(b).Length)
                return false;
            return UpdateQuelle.Sha256Hex(a) == UpdateQuelle.Sha256Hex(b);
        }
        catch
        {
            return false;
        }
    }

    private static string? Fassung(string pfad)
    {
        // Null when version info cannot be read, so Entscheide then sees no usable version.
        try { return FileVersionInfo.GetVersionInfo(pfad).FileVersion; }
        catch { return null; }
    }
}
