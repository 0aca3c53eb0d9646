using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels.Update;

namespace BribeRio.Installer.Services;

/// <summary>
/// Lesen und Prüfen des Feeds der BribeRio Guard.
///
/// <para>
/// Der Feed nennt Produkt, Fassung, Adresse, Prüfsumme und Größe des Pakets. Fehlt etwas davon
/// oder passt es nicht, wird das Angebot abgelehnt.
/// </para>
/// </summary>
public static class GuardFeedLeser
{
    public const string Produkt = "BribeRio Guard";
    /// <summary>Größtes angenommenes Paket (1 GiB); alles darüber weist eine falsche Datei ab.</summary>
    public const long HoechstGroesse = 1024L * 1024 * 1024;

    /// <summary>Liefert das Angebot; <paramref name="laden"/> holt den Text (Tests ersetzen ihn).</summary>
    public static async Task<GuardFeedErgebnis> LadenAsync(Func<CancellationToken, Task<string>> laden, CancellationToken ct)
    {
        // Every failure of the loader, cancellation included, ends as NichtErreichbar with the
        // exception message; this method does not throw.
        try
        {
            return Deuten(await laden(ct).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            return new GuardFeedErgebnis(GuardFeedLage.NichtErreichbar, null, UpdateSchlichtheitPruefung.WegenFehler, ex.Message);
        }
    }

    /// <summary>Deutet den Feed-Inhalt – eine einzige Stelle, damit Datei und Netz gleich urteilen.</summary>
    public static GuardFeedErgebnis Deuten(string json)
    {
        GuardFeed feed;
        try
        {
            using var dok = System.Text.Json.JsonDocument.Parse(json);
            var wurzel = dok.RootElement;
            if (wurzel.ValueKind != System.Text.Json.JsonValueKind.Object)
                return Abgelehnt(Gruende.Inhalt, "Kein JSON-Objekt.");
            var produkt = Text(wurzel, "produkt");
            // Ordinal comparison: the product must match exactly, case included; a missing or
            // non-string value reads as null and is rejected.
            if (!string.Equals(produkt, Produkt, StringComparison.Ordinal))
                return Abgelehnt(Gruende.Inhalt, $"„produkt“ ist „{produkt}“, erwartet „{Produkt}“.");
            var fassung = Text(wurzel, "fassung")?.Trim();
            if (ProgrammFassung.Lies(fassung) is null)
                return Abgelehnt(Gruende.Inhalt, $"„fassung“ ist nicht lesbar: „{fassung}“.");
            // The size must be a JSON number that fits Int64; a quoted "123" or 1.5 is rejected
            // here.
            if (!wurzel.TryGetProperty("groesse", out var groesse) || groesse.ValueKind != System.Text.Json.JsonValueKind.Number
                || !groesse.TryGetInt64(out var langeGroesse))
                return Abgelehnt(Gruende.Inhalt, "„groesse“ fehlt.");
            var name = Text(wurzel, "anzeigename")?.Trim();
            // A blank display name falls back to the formatted version. Missing url or sha256
            // become empty strings, so Pruefen rejects them by reason instead of failing on null.
            feed = new GuardFeed(fassung!, string.IsNullOrWhiteSpace(name) ? ProgrammFassung.Anzeige(fassung!) : name!,
                (Text(wurzel, "url") ?? "").Trim(), (Text(wurzel, "sha256") ?? "").Trim().ToLowerInvariant(),
                langeGroesse, Text(wurzel, "datum"));
        }
        catch (System.Text.Json.JsonException ex)
        {
            return Abgelehnt(Gruende.Inhalt, ex.Message);
        }

        var grund = Pruefen(feed);
        // The details carry url, sha256 and size so a rejection can be traced in the log.
        return grund is null ? new GuardFeedErgebnis(GuardFeedLage.Bereit, feed, null, null) : Abgelehnt(grund, $"{grund}: url={feed.Url}, sha256={feed.Sha256}, groesse={feed.Groesse}");
    }

    /// <summary>
    /// Prüft das Angebot: lesbare Fassung, erlaubte Adresse, gültige Prüfsumme und eine Größe
    /// innerhalb der Grenze. Liefert den Ablehnungsgrund oder <c>null</c>.
    /// </summary>
    public static string? Pruefen(GuardFeed? feed)
    {
        if (feed is null || ProgrammFassung.Lies(feed.Fassung) is null) return Gruende.Inhalt;
        if (!UpdateQuelle.IstGuardErlaubt(feed.Url)) return Gruende.FremdeAdresse;
        // Ohne Prüfsumme wäre das Paket ein offenes Versprechen.
        if (!IstSha256(feed.Sha256)) return Gruende.OhnePruefsumme;
        // Accepted range is 1 to 1,073,741,824 bytes; zero and negative sizes count as Inhalt.
        if (feed.Groesse <= 0 || feed.Groesse > HoechstGroesse) return Gruende.Inhalt;
        return null;
    }

    /// <summary>Genau 64 Hex-Zeichen.</summary>
    static bool IstSha256(string? text) =>
        text is { Length: 64 } && text.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F'));

    /// <summary>
    /// Null for a missing property and for any non-string value, such as a number.
    /// </summary>
    static string? Text(System.Text.Json.JsonElement w, string name) =>
        w.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String ? p.GetString() : null;

    static GuardFeedErgebnis Abgelehnt(string grund, string details) => new(GuardFeedLage.Abgelehnt, null, grund, details);

    /// <summary>Der geschlossene Satz der Ablehnungsgründe.</summary>
    public static class Gruende
    {
        public const string Signatur = "signatur";
        public const string Inhalt = "inhalt";
        public const string FremdeAdresse = "fremde_adresse";
        public const string OhnePruefsumme = "ohne_pruefsumme";
        public static readonly string[] Alle = [Signatur, Inhalt, FremdeAdresse, OhnePruefsumme];
    }
}
