using System.Text.Json;
using BribeRio.SharedModels.Update;

namespace BribeRio.Installer.Services;

/// <summary>
/// Was der Feed über eine veröffentlichte Recovery-Umgebung sagt — genug, um zu entscheiden, ob sie
/// als Fertigpaket angeboten wird, und sie beim Annehmen genau so zu fassen: nach Adresse, Größe und
/// Pruefsumme.
/// </summary>
/// <param name="Fassung">Die Fassung des Programms, die das Paket enthält — der Vergleich mit
/// einer Produktfassung läuft über <see cref="RecoveryFassung"/>.</param>
/// <param name="Anzeigename">Die Benennung, unter der die Umgebung gezeigt wird.</param>
/// <param name="Url">Wo das Paket liegt — nur eine von <see cref="UpdateQuelle.IstRecoveryErlaubt"/>
/// zugelassene Adresse gilt.</param>
/// <param name="Sha256">Lowercase-Hex, 64 Zeichen.</param>
/// <param name="Groesse">Byte-Zahl; höchstens <see cref="RecoveryFeedLeser.HoechstGroesse"/>.</param>
/// <param name="Datum">Kosmetik — so, wie es im Feed steht.</param>
public sealed record RecoveryFeed(string Fassung, string Anzeigename, string Url, string Sha256,
                                  long Groesse, string? Datum);

/// <summary>
/// In the shown code, Feed is set only with Bereit, and Grund and Details only with Abgelehnt.
/// </summary>
public sealed record RecoveryFeedErgebnis(RecoveryFeedLage Lage, RecoveryFeed? Feed = null,
                                          string? Grund = null, string? Details = null)
{
    /// <summary>
    /// A single shared instance for a source that could not be read at all.
    /// </summary>
    public static RecoveryFeedErgebnis NichtGeprueft { get; } = new(RecoveryFeedLage.NichtGeprueft);

    public bool IstBereit => Lage == RecoveryFeedLage.Bereit && Feed != null;
}

/// <summary>
/// Deutet, was der Feed über eine veröffentlichte Umgebung sagt, und prüft es gegen das Produkt-Wort,
/// die Form der Fassung, die Adresse, die Prüfsumme und die Größe.
/// </summary>
public static class RecoveryFeedLeser
{
    /// <summary>Das Produkt-Wort, das im Feed stehen muss — fest, damit ein versehentlich
    /// eingereihtes Paket anderer Art abfällt.</summary>
    public const string Produkt = "BribeRio Recovery";

    /// <summary>
    /// 1024 × 1024 × 1024 bytes. A size of exactly this value is still accepted.
    /// </summary>
    public const long HoechstGroesse = 1_073_741_824L;

    /// <summary>
    /// Any exception from the loader, cancellation included, yields NichtGeprueft rather than
    /// Abgelehnt. An unreachable source is not treated as a bad feed.
    /// </summary>
    public static async Task<RecoveryFeedErgebnis> LadenAsync(
        Func<CancellationToken, Task<string?>> laden, CancellationToken ct)
    {
        string? json;
        try
        {
            json = await laden(ct).ConfigureAwait(false);
        }
        catch
        {
            // Eine Quelle, die wegbricht, heißt: nicht geprüft.
            return RecoveryFeedErgebnis.NichtGeprueft;
        }

        return Deuten(json);
    }

    public static RecoveryFeedErgebnis Deuten(string? json)
    {
        RecoveryFeed? feed;
        try
        {
            using var doc = JsonDocument.Parse(json ?? "");
            var wurzel = doc.RootElement;
            if (wurzel.ValueKind != JsonValueKind.Object)
                return Abgelehnt(Gruende.Inhalt, "Kein JSON-Objekt.");

            // Das Produkt-Wort fällt zuerst, noch vor der Fassung.
            var produkt = Text(wurzel, "produkt");
            // The comparison is exact and case-sensitive. A missing or non-string "produkt"
            // compares as null and is rejected.
            if (!string.Equals(produkt, Produkt, StringComparison.Ordinal))
                return Abgelehnt(Gruende.Inhalt,
                    $"„produkt“ ist „{produkt}“, erwartet „{Produkt}“.");

            var fassung = Text(wurzel, "fassung")?.Trim();
            if (RecoveryFassung.Lies(fassung) == null)
                return Abgelehnt(Gruende.Inhalt, "„fassung“ ist nicht lesbar: „" + fassung + "“.");

            long groesse = 0;
            // "groesse" must be a JSON number that fits Int64. A quoted "123" or a fractional 1.5
            // is rejected here.
            if (!wurzel.TryGetProperty("groesse", out var g) || g.ValueKind != JsonValueKind.Number ||
                !g.TryGetInt64(out groesse))
                return Abgelehnt(Gruende.Inhalt, "„groesse“ fehlt.");

            var anzeigename = Text(wurzel, "anzeigename")?.Trim();
            // A blank display name falls back to the formatted version. The checksum is lowercased
            // here, so the stored value matches the lowercase-hex form.
            feed = new RecoveryFeed(fassung!,
                                     string.IsNullOrWhiteSpace(anzeigename)
                                         ? RecoveryFassung.Anzeige(fassung!) : anzeigename!,
                                     Text(wurzel, "url")?.Trim() ?? "",
                                     (Text(wurzel, "sha256") ?? "").Trim().ToLowerInvariant(),
                                     groesse,
                                     Text(wurzel, "datum"));
        }
        catch (JsonException ex)
        {
            return Abgelehnt(Gruende.Inhalt, ex.Message);
        }

        // Pruefen runs only after parsing succeeded. The rejection details carry url, checksum and
        // size for diagnosis.
        var grund = Pruefen(feed);
        return grund == null
            ? new RecoveryFeedErgebnis(RecoveryFeedLage.Bereit, feed)
            : Abgelehnt(grund, $"{grund}: url={feed.Url}, sha256={feed.Sha256}, groesse={feed.Groesse}");
    }

    /// <summary>Prüft einen gedeuteten Feed: lesbare Fassung, zugelassene Adresse, Prüfsumme in
    /// Hex-Form und eine Größe bis <see cref="HoechstGroesse"/>. null heißt in Ordnung, sonst kommt
    /// der Grund (<see cref="Gruende"/>).</summary>
    public static string? Pruefen(RecoveryFeed? feed)
    {
        // Checks run in a fixed order, and the first failure decides the reason. A foreign address
        // with a bad checksum reports fremde_adresse.
        if (feed == null || RecoveryFassung.Lies(feed.Fassung) == null) return Gruende.Inhalt;
        if (!UpdateQuelle.IstRecoveryErlaubt(feed.Url)) return Gruende.FremdeAdresse;
        if (!IstSha256(feed.Sha256)) return Gruende.OhnePruefsumme;
        // Zero and negative sizes are rejected as well.
        if (feed.Groesse <= 0 || feed.Groesse > HoechstGroesse) return Gruende.Inhalt;
        return null;
    }

    /// <summary>
    /// Uppercase digits are accepted too, because Pruefen is public and may receive a feed that
    /// Deuten did not normalize.
    /// </summary>
    private static bool IstSha256(string? text) =>
        text is { Length: 64 } && text.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') ||
                                                (c >= 'A' && c <= 'F'));

    /// <summary>
    /// Values that are not strings count as absent.
    /// </summary>
    private static string? Text(JsonElement w, string name) =>
        w.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    private static RecoveryFeedErgebnis Abgelehnt(string grund, string details) =>
        new(RecoveryFeedLage.Abgelehnt, Grund: grund, Details: details);

    /// <summary>Die Gründe, an denen die Prüfung scheitert.</summary>
    public static class Gruende
    {
        public const string Signatur = "signatur";
        /// <summary>
        /// These values are appended to "Verwaltung.Recovery.Grund." to form the display key, so
        /// renaming one requires matching entries in the language files.
        /// </summary>
        public const string Inhalt = "inhalt";
        public const string FremdeAdresse = "fremde_adresse";
        public const string OhnePruefsumme = "ohne_pruefsumme";

        public static readonly string[] Alle = { Signatur, Inhalt, FremdeAdresse, OhnePruefsumme };
    }
}

/// <summary>
/// Die Fassungen, wie der Umgebungsfeed sie hat — dieselben Zeichen und Vergleichsregeln wie am
/// Programm selbst. Die Regeln liegen an der einen Quelle (<c>ProgrammFassung</c>); diese Klasse
/// reicht sie unter eigenem Namen weiter.
/// </summary>
public static class RecoveryFassung
{
    /// <summary>
    /// A null result means the text is not a readable version. Every member only forwards to
    /// ProgrammFassung.
    /// </summary>
    public static (Version Zahl, string[] Schenkel)? Lies(string? text) => ProgrammFassung.Lies(text);

    public static int? Vergleiche(string a, string b) => ProgrammFassung.Vergleiche(a, b);

    public static bool IstNeuer(string kandidat, string installiert) => ProgrammFassung.IstNeuer(kandidat, installiert);

    public static string AusProduktfassung(string produktfassung) => ProgrammFassung.AusProduktfassung(produktfassung);

    public static string Anzeige(string fassung) => ProgrammFassung.Anzeige(fassung);

    public static bool IstGleich(string a, string b) => ProgrammFassung.IstGleich(a, b);
}
