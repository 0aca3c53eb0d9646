using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.Installer.Services
{
    /// <summary>
    /// Die gesammelten Fakten der System-Vorprüfung.
    /// </summary>
    /// <param name="LaufendeBribeRio">Wie viele laufende Programminstanzen
    /// das Zielverzeichnis blockieren.</param>
    /// <param name="Lage">Wer gleich installiert.</param>
    public sealed record SystemFakten(
        SystemAngaben System,
        IReadOnlyList<LaufwerkFrei> Laufwerke,
        long? ArbeitsspeicherBytes,
        IReadOnlyList<string> NeustartGruende,
        IReadOnlyList<ServerErreichbarkeit> Server,
        int LaufendeBribeRio,
        InstallerBenutzerLage Lage);

    /// <summary>
    /// Die Quellen, aus denen die System-Vorprüfung ihre Fakten liest.
    /// Jede Quelle lässt sich einzeln ersetzen.
    /// </summary>
    public sealed class SystemPruefQuellen
    {
        /// <summary>
        /// zielOrdner feeds both the drive list and the instance check, so the same folder decides
        /// free space and which running instances count as blocking.
        /// </summary>
        public static SystemPruefQuellen Echt(
            System.Net.Http.HttpClient http, string zielOrdner)
        {
            // Every member except Server is a delegate, so the values are read when the check
            // calls them, not when Echt runs. Temp path and instance count therefore reflect the
            // moment of the check.
            return new SystemPruefQuellen
            {
                System = SystemPruefung.SystemLesen,
                Pfade = () =>
                [
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    zielOrdner,
                    ArbeitsOrdner.Wurzel(),
                    global::System.IO.Path.GetTempPath(),
                ],
                FreiBytes = SystemPruefung.FreiBytesLesen,
                ArbeitsspeicherBytes = SystemPruefung.ArbeitsspeicherLesen,
                NeustartGruende = SystemPruefung.NeustartGruendeLesen,
                Server = SystemPruefung.Server,
                Erreichbar = (adresse, ct) =>
                    SystemPruefung.KopfAnfrageAsync(http, adresse, ct),
                LaufendeBribeRio = () =>
                    AppInstanzWaechter.Blockierende(
                        AppInstanzWaechter.Laufende(), zielOrdner).Count,
                Lage = InstallerBenutzerKontext.Ermitteln,
            };
        }

        /// <summary>
        /// Without Echt, System, NeustartGruende and Lage return null despite their non-nullable
        /// types. Erreichbar reports every server unreachable, and the instance count is zero.
        /// </summary>
        public Func<SystemAngaben> System { get; init; } = () => null!;
        /// <summary>Die Pfade, deren Laufwerke gezählt werden.</summary>
        public Func<IEnumerable<string>> Pfade { get; init; } = () => [];
        /// <summary>
        /// null means the free space is unknown, not zero bytes.
        /// </summary>
        public Func<string, long?> FreiBytes { get; init; } = _ => null;
        /// <summary>
        /// null means the memory size is unknown.
        /// </summary>
        public Func<long?> ArbeitsspeicherBytes { get; init; } = () => null;
        public Func<IReadOnlyList<string>> NeustartGruende { get; init; } = () => null!;
        /// <summary>Welche Server geprüft werden.</summary>
        public IReadOnlyList<ServerProbe> Server { get; init; } = [];
        /// <summary>Ob ein Server auf eine Kopfanfrage antwortet.</summary>
        public Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>>
            Erreichbar { get; init; } = (_, _) => global::System.Threading.Tasks.Task.FromResult(false);
        /// <summary>Wie viele laufende Programminstanzen das Zielverzeichnis
        /// blockieren.</summary>
        public Func<int> LaufendeBribeRio { get; init; } = () => 0;
        /// <summary>Wer gleich installiert.</summary>
        public Func<InstallerBenutzerLage> Lage { get; init; } = () => null!;
    }
}
