using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels.SystemChecks;

namespace BribeRio.Installer.Services;

/// <summary>
/// Quellen der Systempruefung. Ohne Belegung antwortet jede Quelle mit „nicht bekannt";
/// <see cref="Echt"/> liefert die echten Quellen fuer den Windows-Installer.
/// </summary>
public sealed class SystemPruefQuellen
{
    /// <summary>
    /// Liefert die echten Quellen fuer den Installer.
    /// </summary>
    /// <param name="zielOrdner">Der Ordner, in den installiert wird — dessen Laufwerk zaehlt, und
    /// laufende BribeRio-Instanzen aus diesem Ordner blockieren die Installation.</param>
    public static SystemPruefQuellen Echt(HttpClient http, string zielOrdner)
    {
        // Each source is a delegate called later, not read now, so folder paths, free space and
        // running instances reflect the moment of the check. The target folder counts twice: its
        // drive joins the space checks, and only app copies running from it count as blocking.
        return new SystemPruefQuellen
        {
            System = SystemPruefung.SystemLesen,
            Pfade = () =>
            [
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                zielOrdner,
                ArbeitsOrdner.Wurzel(),
                Path.GetTempPath(),
            ],
            FreiBytes = SystemPruefung.FreiBytesLesen,
            ArbeitsspeicherBytes = SystemPruefung.ArbeitsspeicherLesen,
            NeustartGruende = SystemPruefung.NeustartGruendeLesen,
            Server = SystemPruefung.Server,
            Erreichbar = (adresse, ct) => SystemPruefung.KopfAnfrageAsync(http, adresse, ct),
            LaufendeBribeRio = () => AppInstanzWaechter.Blockierende(AppInstanzWaechter.Laufende(), zielOrdner).Count,
            Lage = InstallerBenutzerKontext.Ermitteln,
        };
    }

    /// <summary>
    /// Unset sources answer with null or empty, which callers must read as "unknown", not as a
    /// failure.
    /// </summary>
    public Func<SystemAngaben> System { get; init; } = () => null;

    public Func<IEnumerable<string>> Pfade { get; init; } = Array.Empty<string>;

    public Func<string, long?> FreiBytes { get; init; } = _ => null;

    public Func<long?> ArbeitsspeicherBytes { get; init; } = () => null;

    public Func<IReadOnlyList<string>> NeustartGruende { get; init; } = () => null;

    public IReadOnlyList<ServerProbe> Server { get; init; } = Array.Empty<ServerProbe>();

    /// <summary>
    /// Without a real source every server counts as unreachable, and the token is ignored.
    /// </summary>
    public Func<string, CancellationToken, Task<bool>> Erreichbar { get; init; } = (_, _) => Task.FromResult(false);

    /// <summary>
    /// Zero means nothing blocks, so an unset source never stops the install.
    /// </summary>
    public Func<int> LaufendeBribeRio { get; init; } = () => 0;

    public Func<InstallerBenutzerLage> Lage { get; init; } = () => null;
}
