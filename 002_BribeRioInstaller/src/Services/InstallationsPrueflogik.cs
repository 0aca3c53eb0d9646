/*
 * Gathers system facts before installation and turns them into check points for the start page.
 * SystemPruefQuellen holds one delegate per fact source; Echt wires them to the real system, and
 * any source left unset returns null, empty, false or zero. LesenAsync calls every source once and
 * packs the results into a SystemFakten record. Punkte turns that record into an ordered list of
 * display points, and Kopf picks the card heading from the highest stage among them.
 */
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
        /// Builds the live sources for a given target folder and HTTP client. Drives are taken from
        /// the Windows folder, Program Files, the target folder, the work folder root and the temp
        /// path. The instance count only includes running instances that block this target folder.
        /// </summary>
        public static SystemPruefQuellen Echt(
            System.Net.Http.HttpClient http, string zielOrdner)
        {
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
        /// An unset System source yields null, and LesenAsync passes that null into the record
        /// unchanged.
        /// </summary>
        public Func<SystemAngaben> System { get; init; } = () => null!;
        /// <summary>Die Pfade, deren Laufwerke gezählt werden.</summary>
        public Func<IEnumerable<string>> Pfade { get; init; } = () => [];
        /// <summary>
        /// Called once per distinct drive root; null means the free space is unknown.
        /// </summary>
        public Func<string, long?> FreiBytes { get; init; } = _ => null;
        public Func<long?> ArbeitsspeicherBytes { get; init; } = () => null;
        /// <summary>
        /// A null from this source is replaced by an empty list in LesenAsync, so
        /// SystemFakten.NeustartGruende is never null.
        /// </summary>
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

    /// <summary>
    /// Die System-Vorprüfung der Startseite: liest die Fakten und macht je Fakt einen Prüfpunkt.
    /// Ein laufendes BribeRio und zu wenig Platz auf dem Ziel halten den Start auf; ein
    /// ausstehender Neustart und ein nicht erreichbarer Server sind Hinweise.
    /// </summary>
    public static class SystemVorpruefung
    {
        /// <summary>
        /// 1024 * 1024 = 1048576; dividing by it uses integer division, so 5368709120 bytes shows
        /// as 5120 MB and partial megabytes are dropped.
        /// </summary>
        private const long Mb = 1024 * 1024;

        /// <summary>
        /// Reads every source exactly once, passing the token only to the server probes.
        /// </summary>
        public static async System.Threading.Tasks.Task<SystemFakten> LesenAsync(SystemPruefQuellen quellen, System.Threading.CancellationToken ct)
        {
            var server = new List<ServerErreichbarkeit>();
            // Servers are probed one after another in list order, so the total wait is the sum of
            // all probe times.
            foreach (var s in quellen.Server)
                server.Add(new ServerErreichbarkeit(s.Name, s.Adresse, await quellen.Erreichbar(s.Adresse, ct)));
            // Paths are reduced to their roots, and empty or null roots are dropped. Duplicates
            // are merged case-insensitively, so "C:\Windows" and "c:\temp" yield a single "C:\"
            // entry whose free space is read once.
            var laufwerke = quellen.Pfade().Select(global::System.IO.Path.GetPathRoot).Where(l => !string.IsNullOrEmpty(l))
                .Distinct(StringComparer.OrdinalIgnoreCase).Select(l => new LaufwerkFrei(l!, quellen.FreiBytes(l!))).ToList();
            return new SystemFakten(quellen.System(), laufwerke, quellen.ArbeitsspeicherBytes(), quellen.NeustartGruende() ?? [],
                server, quellen.LaufendeBribeRio(), quellen.Lage());
        }

        /// <param name="zielLaufwerk">Das Laufwerk des Programmordners.</param>
        /// <param name="benoetigtBytes">Die Download-Menge des gewählten Umfangs.</param>
        public static IReadOnlyList<PruefPunktAnzeige> Punkte(SystemFakten f, string zielLaufwerk, long benoetigtBytes)
        {
            // The running-instance point always comes first, followed by drives, memory, restart,
            // servers and finally the user.
            var t = BribeRio.Installer.Localization.InstallerSprache.Instanz;
            PruefPunktAnzeige Punkt(PruefArt art, PruefStufe stufe, string titel, string text = "")
                => new(art, stufe, titel, text, PruefAktion.Keine, "");
            var punkte = new List<PruefPunktAnzeige>
            {
                f.LaufendeBribeRio > 0
                    ? Punkt(PruefArt.Laufend, PruefStufe.Blocker, t.F("Start.Pruefung.Laeuft", f.LaufendeBribeRio), t.T("Lauf.Fehler.DateiGesperrt.Loesung"))
                    : Punkt(PruefArt.Laufend, PruefStufe.Ok, t.T("Start.Pruefung.LaeuftNicht")),
            };
            foreach (var l in f.Laufwerke)
            {
                // Only the drive matching zielLaufwerk (case-insensitive) can block and gets the
                // required-size text.
                var ziel = string.Equals(l.Laufwerk, zielLaufwerk, StringComparison.OrdinalIgnoreCase);
                // If FreiBytes is null, the lifted comparison null < benoetigtBytes is false, so
                // an unknown target drive counts as Ok. Example: 3000 MB free against 4000 MB
                // needed gives Blocker.
                punkte.Add(Punkt(PruefArt.Speicherplatz, ziel && l.FreiBytes < benoetigtBytes ? PruefStufe.Blocker : PruefStufe.Ok,
                    t.F("Start.Pruefung.Speicherplatz", l.Laufwerk, (object?)(l.FreiBytes / Mb) ?? "?"),
                    ziel ? t.F("Start.Pruefung.Speicherplatz.Ziel", benoetigtBytes / Mb) : ""));
            }
            // Memory is shown for information only and is always Ok; an unknown value is shown as
            // "?".
            punkte.Add(Punkt(PruefArt.Arbeitsspeicher, PruefStufe.Ok, t.F("Start.Pruefung.Arbeitsspeicher", (object?)(f.ArbeitsspeicherBytes / Mb) ?? "?")));
            // Pending restart reasons are only a hint, listed comma-separated, and never block.
            punkte.Add(f.NeustartGruende.Count > 0
                ? Punkt(PruefArt.Neustart, PruefStufe.Hinweis, t.T("Lauf.Fehler.NeustartAusstehend.Ursache"), string.Join(", ", f.NeustartGruende))
                : Punkt(PruefArt.Neustart, PruefStufe.Ok, t.T("Start.Pruefung.KeinNeustart")));
            // An unreachable server adds a hint rather than a blocker.
            foreach (var s in f.Server)
                punkte.Add(s.Erreichbar
                    ? Punkt(PruefArt.Server, PruefStufe.Ok, t.F("Start.Pruefung.Server", s.Name))
                    : Punkt(PruefArt.Server, PruefStufe.Hinweis, t.F("Start.Pruefung.ServerNicht", s.Name)));
            // The user point appears only when Lage is not null.
            if (f.Lage is { } lage)
                punkte.Add(Punkt(PruefArt.Benutzer, PruefStufe.Ok, t.F("Start.Pruefung.Benutzer", lage.ProzessKonto)));
            return punkte;
        }

        /// <summary>Der Kopf der Prüfkarte nach der höchsten Stufe ihrer Punkte.</summary>
        public static string Kopf(IEnumerable<PruefPunktAnzeige> punkte)
            => BribeRio.Installer.Localization.InstallerSprache.Instanz.T("Start.Pruefung.Kopf." + punkte.Select(p => p.Stufe).DefaultIfEmpty().Max());
    }
}
