using System.Threading;
using Microsoft.Data.SqlClient;
using BribeRio.Database;
using BribeRio.SharedModels;

namespace BribeRio.Installer.Services;

/// <summary>
/// Optionen einer Deinstallation (Teil des Wartungsmodus).
/// </summary>
public sealed class DeinstallationsOptionen
{
    /// <summary>Lokale SQL-Server-Instanz (z. B. <c>.\INSTANZ</c>).</summary>
    public string? SqlInstanz { get; init; }

    /// <summary>Datenordner mit Log-/Datenbank-/Sicherungsdaten behalten. <c>false</c> = komplett löschen.</summary>
    public bool DatenBehalten { get; init; } = true;

    /// <summary>Die eigene Schnittstelle (Dienst, Firewallregel, Zertifikate) mit abbauen.</summary>
    public bool SchnittstelleEntfernen { get; init; }
}

/// <summary>
/// Einzelaktionen der Deinstallation, je Aktion eine austauschbare Funktion.
/// </summary>
public sealed class DeinstallationsAktionen
{
    /// <summary>
    /// Every action is optional; a null entry can be left out when the set is built, for example in
    /// tests.
    /// </summary>
    public Func<Task>? VorherAbwarten { get; init; }
    public Func<CancellationToken, Task<DeinstallationsAusgang>>? AppBeendenAsync { get; init; }
    public Func<CancellationToken, Task<DeinstallationsAusgang>>? ProgrammLoeschenAsync { get; init; }
    public Func<DeinstallationsAusgang>? VerknuepfungenLoeschen { get; init; }
    public Func<DeinstallationsAusgang>? EintragLoeschen { get; init; }
    /// <summary>
    /// Gets the SQL instance name, progress reporting and cancellation; the instance comes from
    /// DeinstallationsOptionen.SqlInstanz.
    /// </summary>
    public Func<string, IProgress<string>, CancellationToken, Task<DeinstallationsAusgang>>? SqlServerLoeschenAsync { get; init; }
    public Func<CancellationToken, Task<DeinstallationsAusgang>>? SchnittstelleAbbauenAsync { get; init; }
    public Func<CancellationToken, Task<DeinstallationsAusgang>>? DatenLoeschenAsync { get; init; }
    public Func<CancellationToken, Task<DeinstallationsAusgang>>? InstallerLoeschenAsync { get; init; }
    /// <summary>
    /// The bool argument is a flag the caller passes in when the registry is cleaned up.
    /// </summary>
    public Func<bool, DeinstallationsAusgang>? RegistryAufraeumen { get; init; }
}
