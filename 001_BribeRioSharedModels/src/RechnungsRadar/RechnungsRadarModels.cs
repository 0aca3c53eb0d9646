/*
 * Contracts and enums for the invoice radar. The browser abstraction reads portal pages, runs
 * actions, collects and discards downloads, takes screenshots and waits for a login. Further
 * interfaces cover a document reader that works on raw bytes, a decider that picks the next portal
 * action, usage counters and a judge for Ki requests. The decider's RadarPortalAktion result is
 * the type FuehreAusAsync accepts, so reading, deciding and acting can run as a loop. The enums
 * describe fetch states, filing filters, addressees, decisions, folder kinds, portal modes, review
 * reasons, sources and time-range presets.
 */
namespace BribeRio.SharedModels.RechnungsRadar;

public interface IRadarBrowser
{
    Task<RadarPortalSeite> LiesSeiteAsync(CancellationToken ct);
    Task FuehreAusAsync(RadarPortalAktion aktion, CancellationToken ct);
    Task<IReadOnlyList<RadarPortalDownload>> NimmDownloadsAsync(CancellationToken ct);
    /// <summary>
    /// The screenshot comes back as a string, not as bytes.
    /// </summary>
    Task<string> ScreenshotAsync(CancellationToken ct);
    /// <summary>
    /// The TimeSpan caps the wait; the bool is the only signal of the result.
    /// </summary>
    Task<bool> WarteAufAnmeldungAsync(TimeSpan hoechstens, CancellationToken ct);
    Task VerwerfeDownloadAsync(RadarPortalDownload download, CancellationToken ct);
}

public interface IRadarDokumentLeser
{
    Task<RadarDokumentText> LiesAsync(byte[] daten, string dateiname, CancellationToken ct = default);
}

public interface IRadarPortalEntscheider
{
    /// <summary>
    /// The loginErlaubt flag is passed with each request, so the decision can depend on whether a
    /// login is permitted.
    /// </summary>
    Task<RadarPortalAktion> NaechsteAktionAsync(RadarPortalSeite seite, RadarAbholung abholung, bool loginErlaubt, CancellationToken ct);
}

public interface IRadarPortalVerbrauch
{
    /// <summary>
    /// Read-only counters for Ki calls and for input and output tokens.
    /// </summary>
    int KiAufrufe { get; }
    int EingabeTokens { get; }
    int AusgabeTokens { get; }
}

public interface IRadarUrteilsgeber
{
    Task<RadarKiUrteil> BeurteileAsync(RadarKiAnfrage anfrage, CancellationToken ct = default);
}

/// <summary>
/// Offen is member 0, so a fetch state that was never set reads as open.
/// </summary>
public enum RadarAbholZustand
{
    Offen,
    AnmeldungNoetig,
    LaeuftAutomatisch,
    Geholt,
    Fehlgeschlagen,
    VonHandErledigt,
    Verworfen,
    LinkLaeuftAb,
    NurAnmeldungMoeglich,
    Pruefen,
    VomNutzerAbgelehnt,
}

public enum RadarAblageFilter
{
    NurAnUns,
    Alle,
    NurFremde,
}

public enum RadarAdressat
{
    Unklar,
    AnUns,
    VonUns,
    AnDritte,
}

public enum RadarEntscheidung
{
    Offen,
    Ablegen,
    AblegenAlsFremd,
    KeineRechnung,
    Spaeter,
}

/// <summary>
/// Explicit values spaced 10 apart leave gaps between members; if these values are stored, the
/// numbers must stay stable even when members are reordered.
/// </summary>
public enum RadarOrdnerArt
{
    Posteingang = 0,
    Eigener = 10,
    Archiv = 20,
    Gesendet = 30,
    Entwuerfe = 40,
    Papierkorb = 50,
    Spam = 60,
}

public enum RadarPortalModus
{
    Manuell,
    Automatisch,
    AutomatischMitLogin,
    AnleitungAusMail,
}

public enum RadarPruefGrund
{
    Pruefen,
    Unsicher,
    EmpfaengerUnklar,
    FremderEmpfaenger,
    Mahnung,
    Widerspruch,
    KiNichtErreicht,
    Zurueckgestellt,
}

public enum RadarQuelle
{
    Anhang,
    Mail,
    Portal,
}

public enum RadarZeitraumVorlage
{
    Letzte3Monate,
    LetzterMonat,
    DieserMonat,
    LetztesQuartal,
    DiesesQuartal,
    DiesesJahr,
    LetztesJahr,
    SeitLetzterSuche,
}
