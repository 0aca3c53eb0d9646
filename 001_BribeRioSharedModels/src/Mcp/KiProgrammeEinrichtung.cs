/*
 * Reads and changes whether a given server executable is registered in the config files of every
 * catalog program. `Status` probes each config path with the TOML or JSON handler, chosen by the
 * program's form, and reduces the per-file findings to one `KiStand`. `Eintragen` and `Austragen`
 * write to every path and reduce the per-file results to one `KiAusgang`. Calls to a program's
 * detection and path functions go through `Sicher`, so an exception there becomes "not found" or
 * an empty path list. One environment, fixed at construction, is used for all calls.
 */
namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Der Stand eines eingetragenen KI-Programms.
/// </summary>
public sealed record KiProgrammStatus(
    KiProgramm Programm,
    bool Gefunden,
    KiStand Stand,
    string? Befehl,
    IReadOnlyList<string> Pfade)
{
    /// <summary>
    /// Ob überhaupt ein Eintrag steht, der eigene oder ein anderer.
    /// </summary>
    public bool HatEintrag => Stand is KiStand.Eingetragen or KiStand.Anders;
}

/// <summary>
/// Das Ergebnis des Eintragens oder Austragens in einem Programm.
/// </summary>
public sealed record KiAktionsErgebnis(
    KiProgramm Programm,
    KiAusgang Ausgang,
    IReadOnlyList<KiDateiErgebnis> Dateien)
{
    /// <summary>
    /// Besides real changes, the no-op outcomes "already registered" and "not registered" also
    /// count as success.
    /// </summary>
    public bool Erfolg => Ausgang is KiAusgang.Eingetragen or KiAusgang.BereitsEingetragen
        or KiAusgang.Ausgetragen or KiAusgang.NichtEingetragen;

    /// <summary>
    /// False when there are no file results.
    /// </summary>
    public bool Geaendert => Dateien.Any(d => d.Geaendert);

    /// <summary>
    /// With no file results, for example when nothing was found, the message falls back to the
    /// program name and the outcome's enum name. Otherwise it joins each file's message with its
    /// path.
    /// </summary>
    public string Meldung => Dateien.Count == 0
        ? $"{Programm.Name}: {Ausgang}"
        : string.Join(" ", Dateien.Select(d => $"{d.Meldung} ({d.Pfad})"));
}

/// <summary>
/// Trägt den Server in mehrere KI-Programme ein und nimmt ihn wieder heraus.
/// </summary>
public sealed class KiProgrammeEinrichtung
{
    private readonly KiUmgebung _umgebung;

    public KiProgrammeEinrichtung(KiUmgebung? umgebung = null)
    {
        // Without an argument the current environment is taken once, and every later read and
        // write uses it.
        _umgebung = umgebung ?? KiUmgebung.Aktuell();
    }

    public KiUmgebung Umgebung => _umgebung;

    // -------------------------------------------------------------------------
    // Lesen
    // -------------------------------------------------------------------------

    /// <summary>
    /// Der Stand des Eintrags in jedem bekannten Programm.
    /// </summary>
    public IReadOnlyList<KiProgrammStatus> Status(string exePfad)
    {
        // One status per catalog entry, in the order of `Alle`.
        return KiProgrammKatalog.Alle.Select(p => Status(p, exePfad)).ToList();
    }

    public KiProgrammStatus Status(KiProgramm programm, string exePfad)
    {
        // `Sicher` turns a failing detection into false and failing path lookup into null, which
        // becomes an empty list.
        var gefunden = Sicher(() => programm.Gefunden(_umgebung));
        var pfade = Sicher(() => programm.Pfade(_umgebung)) ?? Array.Empty<string>();

        var befunde = pfade.Select(p => Pruefe(programm, p)).ToList();

        // Checked in this order: a file whose command matches `exePfad` by `GleicherPfad`, then
        // any other entry, unreadable files, not detected, unwritable files. Example: two VS Code
        // files, one with this exe and one unreadable, give `Eingetragen`.
        var hat = befunde.FirstOrDefault(b => KiDateiZugriff.GleicherPfad(b.Befehl, exePfad));
        if (hat != null)
        {
            return new KiProgrammStatus(programm, gefunden, KiStand.Eingetragen, hat.Befehl, pfade);
        }

        var anders = befunde.FirstOrDefault(b => b.EintragVorhanden);
        if (anders != null)
        {
            return new KiProgrammStatus(programm, gefunden, KiStand.Anders, anders.Befehl, pfade);
        }

        if (befunde.Any(b => !b.Lesbar))
        {
            return new KiProgrammStatus(programm, gefunden, KiStand.Unlesbar, null, pfade);
        }

        // An existing entry is reported even for an undetected program, because detection is
        // checked only after the files.
        if (!gefunden)
        {
            return new KiProgrammStatus(programm, false, KiStand.NichtGefunden, null, pfade);
        }

        // A detected program with no paths gives `NichtEingetragen`, since `Any` over an empty
        // list is false.
        return befunde.Any(b => !b.Schreibbar)
            ? new KiProgrammStatus(programm, true, KiStand.VonHand, null, pfade)
            : new KiProgrammStatus(programm, true, KiStand.NichtEingetragen, null, pfade);
    }

    // -------------------------------------------------------------------------
    // Schreiben
    // -------------------------------------------------------------------------

    public KiAktionsErgebnis Eintragen(KiProgramm programm, string exePfad)
    {
        // Nothing is written unless the program is detected and has at least one path; both
        // failures return `NichtGefunden` with no file results.
        if (!Sicher(() => programm.Gefunden(_umgebung)))
        {
            return new KiAktionsErgebnis(programm, KiAusgang.NichtGefunden, Array.Empty<KiDateiErgebnis>());
        }

        var pfade = Sicher(() => programm.Pfade(_umgebung)) ?? Array.Empty<string>();
        if (pfade.Count == 0)
        {
            return new KiAktionsErgebnis(programm, KiAusgang.NichtGefunden, Array.Empty<KiDateiErgebnis>());
        }

        // Every path is written even if an earlier one fails; `ToList` runs all writes here.
        var ergebnisse = pfade.Select(p => programm.Form == KiKonfigForm.Toml
            ? McpTomlKonfiguration.Eintragen(p, exePfad)
            : McpJsonKonfiguration.Eintragen(p, WurzelJson(programm), exePfad, programm.MitTyp))
            .ToList();

        var schlecht = ergebnisse.FirstOrDefault(d => !d.Erfolg);
        // The first failed file decides the outcome. Otherwise, example: one file already had the
        // entry and one was newly written, which gives `Eingetragen`; if none was written,
        // `BereitsEingetragen`.
        var ausgang = schlecht?.Ausgang ?? (ergebnisse.Any(d => d.Ausgang == KiAusgang.Eingetragen)
            ? KiAusgang.Eingetragen : KiAusgang.BereitsEingetragen);

        return new KiAktionsErgebnis(programm, ausgang, ergebnisse);
    }

    public KiAktionsErgebnis Austragen(KiProgramm programm, string exePfad)
    {
        // No detection check, so files of programs no longer detected are still cleaned. With no
        // paths the result is `NichtEingetragen` with no files.
        var pfade = Sicher(() => programm.Pfade(_umgebung)) ?? Array.Empty<string>();

        var ergebnisse = pfade.Select(p => programm.Form == KiKonfigForm.Toml
            ? McpTomlKonfiguration.Austragen(p, exePfad)
            : McpJsonKonfiguration.Austragen(p, WurzelJson(programm), exePfad))
            .ToList();

        var schlecht = ergebnisse.FirstOrDefault(d => !d.Erfolg);
        var ausgang = schlecht?.Ausgang ?? (ergebnisse.Any(d => d.Ausgang == KiAusgang.Ausgetragen)
            ? KiAusgang.Ausgetragen : KiAusgang.NichtEingetragen);

        return new KiAktionsErgebnis(programm, ausgang, ergebnisse);
    }

    /// <summary>
    /// Trägt den Server dort wieder aus, wo er steht.
    /// </summary>
    public IReadOnlyList<KiAktionsErgebnis> UeberallAustragen(string exePfad)
    {
        // Touches only programs whose status is `Eingetragen` for this exe; entries naming another
        // command (`Anders`) stay. The status is read fresh for each program.
        return KiProgrammKatalog.Alle
            .Where(p => Status(p, exePfad).Stand == KiStand.Eingetragen)
            .Select(p => Austragen(p, exePfad))
            .ToList();
    }

    // -------------------------------------------------------------------------
    // Ausschnitt
    // -------------------------------------------------------------------------

    public static string Ausschnitt(KiProgramm programm, string exePfad)
    {
        // Builds text for manual entry without reading any file, using the Claude Desktop standard
        // environment for both formats.
        return programm.Form == KiKonfigForm.Toml
            ? McpTomlKonfiguration.Ausschnitt(exePfad, ClaudeDesktopKonfiguration.StandardUmgebung)
            : McpJsonKonfiguration.Ausschnitt(WurzelJson(programm), exePfad,
                ClaudeDesktopKonfiguration.StandardUmgebung, programm.MitTyp);
    }

    private static KiDateiBefund Pruefe(KiProgramm programm, string pfad)
    {
        return programm.Form == KiKonfigForm.Toml
            ? McpTomlKonfiguration.PruefeDatei(pfad)
            : McpJsonKonfiguration.PruefeDatei(pfad, WurzelJson(programm));
    }

    private static string WurzelJson(KiProgramm p)
    {
        // Callers use this only for JSON forms: `JsonServers` gives "servers", and every other
        // form gives "mcpServers".
        return p.Form == KiKonfigForm.JsonServers ? "servers" : "mcpServers";
    }

    private static T? Sicher<T>(Func<T> lesen)
    {
        // Catches every exception and returns `default(T)`: false for bool, null for lists.
        try { return lesen(); }
        catch { return default; }
    }
}
