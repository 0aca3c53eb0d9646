/*
 * Holds one proposed assignment of a bank transaction to targets, with its review state, and
 * derives a stable 32-character hex ID from it. IdBilden hashes the direction, the transaction and
 * the target IDs. For incoming payments it also includes the amounts, and for drafts that are not
 * assignments it includes the kind and the fingerprint. The same proposal therefore gets the same
 * ID whatever its source or time, and GleicheZuordnung compares drafts through that ID.
 * GleicheAuszahlung compares payout data through a normalized text signature, and Bereinigt, Kurz
 * and BegruendungBereinigt strip format and control characters and cap text length.
 */
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>Ein durch Regel, Beleg, Dienst oder KI gefundener Vorschlag zur Zuordnung einer Zahlung.</summary>
public sealed record Zahlungszuordnungsentwurf
{
    public const int HoechstZiele = 10;
    /// <summary>
    /// BegruendungBereinigt cuts longer text to 999 characters plus an ellipsis, so its result
    /// never exceeds this length.
    /// </summary>
    public const int HoechstZeichenBegruendung = 1000;
    public const int HoechstAlternativen = 3;

    /// <summary>Stabile, von Dienst, Zahlweg und KI unabhängige ID.</summary>
    public string Id { get; init; } = "";

    /// <summary>Art des Entwurfs, z. B. zuordnung oder ruecknahme.</summary>
    public string Art { get; init; }

    public string Richtung { get; init; } = "ausgang";

    public int UmsatzId { get; init; }

    public DateTime UmsatzDatum { get; init; }

    public decimal Betrag { get; init; }

    public string? KontoIban { get; init; }

    public IReadOnlyList<ZuordnungsZiel> Ziele { get; init; } = [];

    public decimal Guthaben { get; init; }

    public ZuordnungsDifferenz? Differenz { get; init; }

    public ZuordnungsAuszahlung? Auszahlung { get; init; }

    public string? Begruendung { get; init; } = "";

    public IReadOnlyList<ZuordnungsAlternative> Alternativen { get; init; } = [];

    public ZuordnungsBewertung? Bewertung { get; init; }

    public string Fingerabdruck { get; init; }

    public string Quelle { get; init; } = "ki";

    public string Zustand { get; init; } = "offen";

    public string? Grund { get; init; }

    public string? Anmerkung { get; init; }

    public long Version { get; init; } = 1;

    public DateTime Erstellt { get; init; }

    public string? ErstelltVon { get; init; }

    public DateTime? Entschieden { get; init; }

    public string? EntschiedenVon { get; init; }

    public DateTime Geaendert { get; init; }

    public string? ZustandVorLauf { get; init; }

    /// <summary>
    /// Derived properties are marked JsonIgnore so that serialized JSON holds only the stored
    /// fields.
    /// </summary>
    [JsonIgnore]
    public bool IstAusgang => string.Equals(Richtung, "ausgang", StringComparison.Ordinal);

    [JsonIgnore]
    public bool IstEingang => string.Equals(Richtung, "eingang", StringComparison.Ordinal);

    [JsonIgnore]
    public bool IstZuordnung => string.Equals(ZuordnungsArt.Normal(Art), "zuordnung", StringComparison.Ordinal);

    [JsonIgnore]
    public bool IstRuecknahme => string.Equals(Art, "ruecknahme", StringComparison.Ordinal);

    [JsonIgnore]
    public bool IstAuszahlung => Auszahlung is not null;

    public static bool GleicheAuszahlung(ZuordnungsAuszahlung? a, ZuordnungsAuszahlung? b)
    {
        // Both payouts must be present for the signature comparison; if both are null they count
        // as equal, and if only one is null they differ.
        if (a is not null && b is not null) return string.Equals(Signatur(a), Signatur(b), StringComparison.Ordinal);
        return a is null && b is null;
    }

    /// <summary>Prüfmerkmal über alle gespeicherten Abrechnungsfelder. Reihenfolge oder Zahlen-Dargestellung dürfen ein erneutes Laden nicht zur Änderung machen.</summary>
    private static string Signatur(ZuordnungsAuszahlung a)
    {
        // Dienst is trimmed and upper-cased and amounts are fixed to two decimals, so "abc " with
        // 2 and "ABC" with 2.000 give the same signature. Null sales entries are dropped and the
        // rest are sorted by RechnungId; LINQ OrderBy is stable, so entries with the same
        // RechnungId keep their input order.
        return string.Join("|",
            new[]
            {
                (a.Dienst ?? string.Empty).Trim().ToUpperInvariant(),
                a.Regel ?? string.Empty,
                Text(a.Brutto),
                Text(a.Gebuehren),
                Text(a.Erstattungen),
                Text(a.Einbehalte),
            }.Concat(
                (a.Verkaeufe ?? []).Where(v => v is not null)
                .OrderBy(v => v.RechnungId)
                .Select(v => v.RechnungId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "=" + Text(v.Brutto) + "/" + Text(v.Gebuehr) + "/" + Text(v.Erstattung) + "/" + Text(v.Anteil) + "/" + (v.Kennung ?? string.Empty).Trim())));
    }

    /// <summary>
    /// Rounds half away from zero and formats with the invariant culture, e.g. 1.005 becomes "1.01"
    /// and 2 becomes "2.00", whatever the current culture's decimal separator.
    /// </summary>
    private static string Text(decimal wert) => decimal.Round(wert, 2, MidpointRounding.AwayFromZero).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a new list on every access.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<long> ZielIds => Ziele.Select(static z => z.Id).ToList();

    /// <summary>Zwei Entwürfe sind gleich, wenn Art, Richtung, Umsatz und die daraus gebildete Kennung übereinstimmen.</summary>
    public bool GleicheZuordnung(Zahlungszuordnungsentwurf anderer)
    {
        // Id, Quelle, Zustand and timestamps are ignored, so a suggestion from another source that
        // targets the same thing counts as equal; a null argument gives false.
        return anderer is not null
            && string.Equals(ZuordnungsArt.Normal(Art), ZuordnungsArt.Normal(anderer.Art), StringComparison.Ordinal)
            && string.Equals(Richtung, anderer.Richtung, StringComparison.Ordinal)
            && UmsatzId == anderer.UmsatzId
            && string.Equals(IdBilden(this), IdBilden(anderer), StringComparison.Ordinal);
    }

    /// <summary>Stabile Kennung aus Art, Richtung, Umsatz und Zielen; unabhängig von Zeitpunkt und Quelle des Vorschlags.</summary>
    public static string IdBilden(Zahlungszuordnungsentwurf entwurf)
    {
        ArgumentNullException.ThrowIfNull(entwurf);
        // Drafts that are not assignments get a key that also contains the normalized kind and the
        // trimmed, lower-cased fingerprint, with target IDs deduplicated and sorted.
        if (!entwurf.IstZuordnung)
        {
            string mussProLauf = "bankabgleich:" + ZuordnungsArt.Normal(entwurf.Art) + ":" + entwurf.Richtung
                + ":" + entwurf.UmsatzId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ":" + (entwurf.Fingerabdruck ?? string.Empty).Trim().ToLowerInvariant()
                + ":" + string.Join(",", (entwurf.Ziele ?? []).Where(z => z is not null).Select(z => z.Id).Distinct().OrderBy(i => i)
                    .Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // Only the first 16 bytes of the SHA-256 hash are kept, giving 32 lower-case hex
            // characters, which is exactly what IstGueltigeId accepts.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(mussProLauf))[..16]).ToLowerInvariant();
        }
        return IdBilden(entwurf.Richtung, entwurf.UmsatzId, entwurf.Ziele);
    }

    public static string IdBilden(string richtung, int umsatzId, IEnumerable<ZuordnungsZiel> ziele)
    {
        // A null target list or null entries are treated as absent, so an empty list still yields
        // a valid hash.
        var zuordnung = (ziele ?? []).Where(static z => z is not null).ToList();
        // Eingang: Ziel-IDs mit ihren Beträgen bilden den Schlüssel. Ausgang: nur die Menge der IDs ist maßgeblich (gleiche Menge = dasselbe Geschäft).
        string schluessel = string.Equals(richtung, "eingang", StringComparison.Ordinal)
            ? "bankabgleich:eingang:" + umsatzId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                string.Join(",", zuordnung.GroupBy(z => z.Id).Select(g => g.First()).OrderBy(z => z.Id)
                    .Select(z => z.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + "=" + decimal.Round(z.Betrag, 2, MidpointRounding.AwayFromZero).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)))
            : "bankabgleich:" + umsatzId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                string.Join(",", zuordnung.Select(z => z.Id).Distinct().OrderBy(i => i)
                    .Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(schluessel))[..16]).ToLowerInvariant();
    }

    public static string NormaleId(string id)
    {
        // A null ID becomes an empty string, so callers can compare normalized IDs without null
        // checks.
        return (id ?? string.Empty).Trim().ToLowerInvariant();
    }

    public static bool IstGueltigeId(string id)
    {
        string h = NormaleId(id);
        // Because the ID is normalized first, surrounding whitespace and upper-case hex digits are
        // accepted.
        return h.Length == 32 && h.All(static c => (c is >= '0' and <= '9') || c is >= 'a' and <= 'f');
    }

    /// <summary>Entfernt Formatzeichen und ersetzt Steuerzeichen durch Leerzeichen; Zeilenumbrüche bleiben auf Wunsch erhalten.</summary>
    public static string Bereinigt(string? text, bool zeilenBehalten)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new System.Text.StringBuilder(text.Length);
        // CRLF is folded to a single LF first, so a Windows line break is kept as one newline; a
        // lone CR is a control character and becomes a space.
        string roh = text.Replace("\r\n", "\n");
        for (int i = 0; i < roh.Length; i++)
        {
            char z = roh[i];
            // When line breaks are not kept, the newline falls through to the control check and
            // becomes a space.
            if (z == '\n' && zeilenBehalten)
            {
                sb.Append('\n');
                continue;
            }

            // Format characters such as zero-width marks are dropped entirely rather than
            // replaced.
            if (char.GetUnicodeCategory(z) == System.Globalization.UnicodeCategory.Format) continue;
            sb.Append(char.IsControl(z) ? ' ' : z);
        }
        // The final trim also removes kept newlines at the start or end.
        return sb.ToString().Trim();
    }

    /// <summary>Bereinigt den Text einzeilig und kürzt ihn auf die angegebene Länge.</summary>
    public static string? Kurz(string? text, int hoechstens)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string b = Bereinigt(text, false);
        if (b.Length == 0) return null;
        // For hoechstens 5 and "abcdefgh" the result is "abcd…": one place is reserved for the
        // ellipsis, and trailing spaces before it are removed.
        return b.Length <= hoechstens ? b : b[..Math.Max(0, hoechstens - 1)].TrimEnd() + "…";
    }

    /// <summary>Bereinigt eine Begründung mit Zeilenumbrüchen und kürzt sie auf <see cref="HoechstZeichenBegruendung"/> Zeichen.</summary>
    public static string? BegruendungBereinigt(string? text)
    {
        // Unlike Kurz, this returns an empty string rather than null for empty input.
        string b = Bereinigt(text, zeilenBehalten: true);
        return b.Length <= HoechstZeichenBegruendung ? b : b[..999].TrimEnd() + "…";
    }
}
