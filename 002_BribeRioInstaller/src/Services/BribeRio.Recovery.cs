/*
 * Connects the recovery component to Windows by handing instance lookup, shortcut creation and
 * unelevated start to helper classes. Shortcut creation runs on a dedicated STA thread that the
 * caller waits for, and any error from it is rethrown on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BribeRio.Installer.Services;

/// <summary>
/// Die Windows-Anbindung von BribeRio Recovery: die Verknüpfung, der Start
/// ohne Administratorrechte und der Erkenner für eine noch laufende Instanz.
/// </summary>
public sealed class WindowsRecoverySystem : IRecoverySystem
{
    /// <inheritdoc />
    public IReadOnlyList<LaufendeInstanz> Laufende()
        => AppInstanzWaechter.Laufende("BribeRioRecovery");

    /// <inheritdoc />
    public void VerknuepfungAnlegen(string lnkPfad, string zielExe)
    {
        Exception? fehler = null;

        var thread = new Thread(() =>
        {
            try
            {
                VerknuepfungsService.LnkAnlegen(
                    lnkPfad, zielExe,
                    "BribeRio Recovery – kostenlose Datenrettung");
            }
            catch (Exception ex)
            {
                fehler = ex;
            }
        })
        {
            IsBackground = true,
            Name = "BribeRio Recovery Verknuepfung",
        };
        // The apartment state must be set before Start, or SetApartmentState throws.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Waiting here keeps the method synchronous and ensures fehler is read only after the
        // worker has finished writing it.
        thread.Join();

        // The worker catches everything, so its error is reported to the caller here instead of
        // going unhandled on the thread.
        if (fehler is not null) throw fehler;
    }

    /// <inheritdoc />
    public bool Starte(string exe, InstallerBenutzerLage lage)
        => ProzessStartHelfer.StarteOhneAdminToken(exe, lage);
}
