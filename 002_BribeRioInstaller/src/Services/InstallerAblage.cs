using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using BribeRio.SharedModels.Update;

namespace BribeRio.Installer.Services;

/// <summary>
/// Legt den laufenden Installer an einem stabilen Ort ab. Gestartet aus <c>…\Downloads</c>, zeigten
/// Registry-Eintrag, Deinstallation und Löschvormerkungen sonst auf eine Arbeitsdatei, die später
/// verschwinden kann.
/// </summary>
public static class InstallerAblage
{
    /// <summary>
    /// Der stabile Ordner – liegt unter <c>C:\Program Files\BribeRio Installer</c>. Systemweit,
    /// denn „deinstallation und installer sehen für jeden Benutzer verfügbar sein soll".
    /// </summary>
    public const string OrdnerName = "BribeRio Installer";

    public const string ExeName = "BribeRio.Installer.exe";

    /// <summary>
    /// Der Registry-Schlüssel unter HKLM, in dem <c>InstallerPath</c> steht.
    /// </summary>
    public const string RegistrySchluessel = @"SOFTWARE\BribeRio";

    /// <summary>Läuft der Installer als einzelne Datei (etwa aus <c>…\Downloads</c>), nicht aus einem eingerichteten Programmordner?</summary>
    public static bool LaeuftAlsEinzeldatei => string.IsNullOrEmpty(typeof(InstallerAblage).Assembly.Location);

    /// <summary>Der stabile Pfad unter einem <c>Program Files</c>-Stamm.</summary>
    public static string StabilerPfad(string programFiles) => Path.Combine(programFiles, OrdnerName, ExeName);

    public static string StabilerPfad()
        => StabilerPfad(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

    /// <summary>
    /// Gleicher Pfad? – beide über <see cref="Path.GetFullPath(string)"/> vollständig gemacht, ohne
    /// Rücksicht auf Groß-/Kleinschreibung; leere oder ungültige Pfade treffen nie.
    /// </summary>
    public static bool GleicherPfad(string? a, string? b)
    {
        // A blank value never matches, not even another blank value.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            // Both sides are trimmed and made absolute before an ordinal, case-blind compare.
            // Example: "C:\A\..\B\x.exe" equals "c:\b\X.EXE". If GetFullPath throws on an invalid
            // path, the result is false.
            return string.Equals(Path.GetFullPath(a.Trim()), Path.GetFullPath(b.Trim()),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Die reine Entscheidung – ohne Datei, ohne Registry, damit sie nachweisbar ist.
    /// </summary>
    public static InstallerAblageEntscheidung Entscheide(
        string? laufenderPfad,
        string? stabilerPfad,
        bool laeuftAlsEinzeldatei,
        bool stabilVorhanden,
        bool gleicherInhalt,
        string? laufendeVersion,
        string? stabileVersion)
    {
        // Without a running path there is nothing to copy.
        if (string.IsNullOrWhiteSpace(laufenderPfad)) return InstallerAblageEntscheidung.LaufendenPfadNutzen;
        // The installer is already running from the stable location.
        if (GleicherPfad(laufenderPfad, stabilerPfad)) return InstallerAblageEntscheidung.StabilenPfadNutzen;

        // Der Normalfall: die Setup-EXE trägt ihr Archiv – GUI, /VERYSILENT, Massendeployment; sauber im
        // Programme-Ordner installiert, steht ihr Pfad ohnehin still.
        if (!laeuftAlsEinzeldatei) return InstallerAblageEntscheidung.LaufendenPfadNutzen;

        // Gleicher INHALT → die abgelegte Fassung gilt.
        if (stabilVorhanden && gleicherInhalt) return InstallerAblageEntscheidung.StabilenPfadNutzen;

        // STRIKT neuer – „neuer" aus der dritten Ziffer kippte bei Gleichstand um, und zwei Installer
        // aus demselben Ordner starteten + kopierten endlos.
        if (stabilVorhanden && VersionsVergleich.IstNeuer(stabileVersion, laufendeVersion))
            return InstallerAblageEntscheidung.StabilenPfadNutzen;

        // This is reached only for a single-file run whose stored copy is missing, differs in
        // content and is not strictly newer. Equal versions with different content therefore copy.
        return InstallerAblageEntscheidung.Kopieren;
    }

    /// <summary>
    /// Der reale Abgleich: den laufenden Installer an den stabilen Pfad kopieren, wenn die Entscheidung es verlangt.
    /// </summary>
    public static InstallerAblageErgebnis Sichern(string? laufenderPfad, string? stabilerPfad, bool laeuftAlsEinzeldatei)
    {
        try
        {
            var stabilVorhanden = File.Exists(stabilerPfad);
            var laufendVorhanden = !string.IsNullOrWhiteSpace(laufenderPfad) && File.Exists(laufenderPfad);
            // Content is compared only for two distinct existing files, so a file is never hashed
            // against itself.
            var gleicherInhalt = stabilVorhanden && laufendVorhanden
                                 && !GleicherPfad(laufenderPfad, stabilerPfad)
                                 && GleicherInhalt(laufenderPfad!, stabilerPfad!);

            var entscheidung = Entscheide(
                laufendVorhanden ? laufenderPfad : null,
                stabilerPfad,
                laeuftAlsEinzeldatei,
                stabilVorhanden,
                gleicherInhalt,
                laufendVorhanden ? Fassung(laufenderPfad!) : null,
                stabilVorhanden ? Fassung(stabilerPfad!) : null);

            switch (entscheidung)
            {
                case InstallerAblageEntscheidung.LaufendenPfadNutzen:
                    // The ?? "" keeps Pfad non-null when the running path was absent.
                    return new InstallerAblageErgebnis(laufenderPfad ?? "", false,
                        "Installer wird nicht abgelegt (kein Einzeldatei-Setup).", false);

                case InstallerAblageEntscheidung.StabilenPfadNutzen:
                    return new InstallerAblageErgebnis(stabilerPfad!, false,
                        "Abgelegter Installer ist aktuell.", false);
            }

            var ziel = stabilerPfad!;
            // The copy goes to a side file, e.g. "…\BribeRio.Installer.exe.neu", and is then moved
            // over the target. A failed copy leaves the stored installer untouched.
            var zwischen = ziel + ".neu";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);

                File.Copy(laufenderPfad!, zwischen, overwrite: true);
                File.Move(zwischen, ziel, overwrite: true);
                return new InstallerAblageErgebnis(ziel, true, "Installer abgelegt: " + ziel, false);
            }
            catch (Exception ex)
            {
                // Cleanup errors are swallowed so the message reports the original failure.
                try { if (File.Exists(zwischen)) File.Delete(zwischen); } catch { }
                // If an older stored copy exists it stays in effect, flagged as a warning.
                if (File.Exists(ziel))
                    return new InstallerAblageErgebnis(ziel, false,
                        $"Installer nicht neu abgelegt ({ex.GetType().Name}: {ex.Message}) – es gilt die abgelegte Fassung {ziel}.",
                        Warnung: true);
                return new InstallerAblageErgebnis(laufenderPfad!, false,
                    $"Installer nicht abgelegt ({ex.GetType().Name}: {ex.Message}) – es bleibt beim Pfad {laufenderPfad}.",
                    Warnung: true);
            }
        }
        catch (Exception ex)
        {
            // The outer catch still prefers the stored copy if one can be seen.
            var abgelegt = false;
            try { abgelegt = File.Exists(stabilerPfad); } catch { }
            return abgelegt
                ? new InstallerAblageErgebnis(stabilerPfad!, false,
                    $"Ablage nicht prüfbar ({ex.Message}) – es gilt die abgelegte Fassung {stabilerPfad}.", true)
                : new InstallerAblageErgebnis(laufenderPfad ?? "", false,
                    "Ablage nicht prüfbar: " + ex.Message, true);
        }
    }

    /// <summary>Den Stammpfad eintragen – der geführte Weg und die stille Kette erheben denselben Wert.</summary>
    public static void RegistryEintragen(string pfad)
    {
        // A blank path writes nothing and skips all three steps below.
        if (string.IsNullOrWhiteSpace(pfad)) return;
        try
        {
            // Registry entry, cancelling pending deletions and UninstallString each have their own
            // try, so a failure in one does not stop the others.
            using var key = Registry.LocalMachine.CreateSubKey(RegistrySchluessel);
            key?.SetValue("InstallerPath", pfad, RegistryValueKind.String);
        }
        catch (Exception ex) { InstallerLogService.Error("InstallerPath konnte nicht in die Registry geschrieben werden", ex); }

        // Eine Löschvormerkung vom letzten Lauf darf den Neustart NICHT überleben: sonst löscht Windows
        // beim Boot den gerade abgelegten Installer wieder.
        try
        {
            // This only has an effect when pfad is the stable path. Any other path returns 0
            // without touching the register.
            var geloescht = LoeschVormerkungenAufheben(pfad, StabilerPfad(), LoeschVormerkungen.Maschine);
            if (geloescht > 0)
                InstallerLogService.Info($"{geloescht} Löschvormerkung(en) für den abgelegten Installer aufgehoben (Deinstallation vor dem Neustart).");
        }
        catch (Exception ex) { InstallerLogService.Warn("Löschvormerkungen nicht geprüft: " + ex.Message); }

        // Die Deinstallation bekommt denselben stabilen Pfad als UninstallString; ohne dies
        // bliebe die Arbeitsdatei aus Downloads eingetragen und verschwände mit dem Rückweg.
        try
        {
            if (VerknuepfungsService.UninstallStringNachziehen(pfad))
                InstallerLogService.Info("UninstallString nachgezogen: " + pfad);
        }
        catch (Exception ex) { InstallerLogService.Error("UninstallString nicht nachgezogen", ex); }
    }

    /// <summary>
    /// Im Apply-Modus (Update): den Installer an seinem stabilen Pfad ablegen und, wenn dieser gilt,
    /// eintragen.
    /// </summary>
    public static InstallerAblageErgebnis? ImApplyModusAblegen(string? laufenderPfad, string? stabilerPfad,
        bool laeuftAlsEinzeldatei, Action<string>? eintragen = null)
    {
        try
        {
            // A null result means nothing was stored or registered.
            if (string.IsNullOrWhiteSpace(laufenderPfad) || GleicherPfad(laufenderPfad, stabilerPfad))
                return null; // kein Pfad oder läuft bereits der abgelegte

            var ergebnis = Sichern(laufenderPfad, stabilerPfad, laeuftAlsEinzeldatei);
            ergebnis.Protokollieren();
            // Registration happens only when the result points at the stable path, i.e. the file
            // was copied or the stored copy remains. A fallback to the running path registers
            // nothing.
            if (GleicherPfad(ergebnis.Pfad, stabilerPfad))
                (eintragen ?? RegistryEintragen)(stabilerPfad!);
            return ergebnis;
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("Installer-Ablage im Apply-Modus fehlgeschlagen", ex);
            return null;
        }
    }

    /// <summary>
    /// Löschvormerkungen, die beim nächsten Start Dateien im Ordner des abgelegten Installers entfernen
    /// würden, werden aufgehoben – nur wenn der eingetragene Pfad der stabile ist.
    /// </summary>
    public static int LoeschVormerkungenAufheben(string? pfad, string stabilerPfad, LoeschVormerkungen.Speicher speicher)
    {
        if (!GleicherPfad(pfad, stabilerPfad)) return 0;
        // der Ordner des abgelegten Installers
        var stamm = Path.GetDirectoryName(Path.GetFullPath(stabilerPfad));
        return string.IsNullOrWhiteSpace(stamm) ? 0 : LoeschVormerkungen.Aufheben(stamm, speicher);
    }

    private static bool GleicherInhalt(string a, string b)
    {
        try
        {
            // Comparing lengths first avoids hashing two files whose sizes already differ.
            if (new FileInfo(a).Length != new FileInfo(b).Length) return false;
            // A read error counts as different content, which can lead to a copy.
            return UpdateQuelle.Sha256Hex(a) == UpdateQuelle.Sha256Hex(b);
        }
        catch { return false; }
    }

    private static string? Fassung(string pfad)
    {
        // The result is null when the version info cannot be read.
        try { return FileVersionInfo.GetVersionInfo(pfad).FileVersion; }
        catch { return null; }
    }
}
