/*
 * Implements the installer's Guard interface by forwarding each call to Windows helpers: a
 * running-instance lookup under the name "BribeRioGuard", shortcut creation on a dedicated thread,
 * a process start without the admin token, and context-menu entries under HKLM Software\Classes.
 * Each context-menu method opens its own classes key and disposes it when done.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.Installer.Services;

/// <summary>
/// Die produktive, Windows-gebundene Sicht des Installers auf den Guard: die Shell-Kanäle des Guards
/// (Instanzwächter, Kontextmenü-Registry, Verknüpfungsdateien, Prozessstart unter dem Benutzer), hinter
/// der klassischen COM-Grenze (<see cref="VerknuepfungsService"/>) gekapselt. Statuslos.
/// </summary>
public sealed class WindowsGuardSystem : IGuardSystem
{
    public IReadOnlyList<LaufendeInstanz> Laufende() => AppInstanzWaechter.Laufende("BribeRioGuard");

    public void VerknuepfungAnlegen(string lnkPfad, string zielExe)
    {
        // IShellLink braucht einen STA-Thread
        Exception? fehler = null;
        var thread = new System.Threading.Thread(() =>
        {
            try { VerknuepfungsService.LnkAnlegen(lnkPfad, zielExe, "BribeRio Guard – kostenloser Sicherheitscheck"); }
            catch (Exception ex) { fehler = ex; }
        })
        { IsBackground = true, Name = "BribeRio Guard Verknuepfung" };
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();
        // Join waits until the shortcut is written, so an exception captured on the worker thread
        // can be rethrown here on the caller's thread.
        thread.Join();
        if (fehler != null) throw fehler;
    }

    public bool Starte(string exe, InstallerBenutzerLage lage) => ProzessStartHelfer.StarteOhneAdminToken(exe, lage);

    public void KontextmenueEintragen(string exe, string text)
    {
        // Opened writable because Eintragen deletes and recreates all three verb keys;
        // MaschinenKlassen throws IOException if the key cannot be opened.
        using var klassen = GuardKontextmenue.MaschinenKlassen(schreiben: true);
        GuardKontextmenue.Eintragen(klassen, exe, text);
    }

    public void KontextmenueAustragen()
    {
        using var klassen = GuardKontextmenue.MaschinenKlassen(schreiben: true);
        GuardKontextmenue.Austragen(klassen);
    }

    public bool KontextmenueDa()
    {
        // Read access is enough for the presence check, which is true as soon as one of the three
        // kinds exists.
        using var klassen = GuardKontextmenue.MaschinenKlassen(schreiben: false);
        return GuardKontextmenue.IstDa(klassen);
    }
}
