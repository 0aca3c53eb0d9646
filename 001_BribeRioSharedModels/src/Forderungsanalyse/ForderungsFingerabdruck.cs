using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BribeRio.SharedModels.Mahnwesen;

namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Deterministischer Fingerabdruck aller fachlichen Forderungsquellen.
///
/// Fachlicher Hintergrund:
///   Die für die Einstufung massgeblichen Felder der Rechnung, ihre Zahlungseingänge,
///   ihre Mahnzeilen, die vorhandenen Vorbereitungen und die zugehörigen Korrekturbelege
///   werden in einen festen Text geschrieben (Fassung 1), der mit SHA-256 gehasht wird.
///   So werden geänderte Quelldaten merklich.
///
/// Mahnzeilen:
///   Aus jeder Mahnzeile gehen ID, Status, Mahnstufe, MahnDatum, Zahlungsfrist und ein
///   Mahnstopp-Vermerk in den Text ein.
///
/// Determinismus:
///   Die Zeilen eines Abschnitts sind nach ID und danach ordinal nach Text sortiert. Der
///   Text ist UTF-8, die Ziffern sind Invariant Culture, Zeilenumbrüche sind "\n", der
///   Abschluß ist genau ein abschließendes "\n". Das Ergebnis sind 64 Hex-Zeichen in
///   Kleinschreibung.
///
/// Änderungsregel:
///   Die Fassung steht am Anfang des Textes. Fügt eine Fassung ein Feld hinzu, wird
///   <see cref="Fassung"/> erhöht.
/// </summary>
public static class ForderungsFingerabdruck
{
    /// <summary>Fassung des fachlichen Umfangs.</summary>
    public const int Fassung = 1;

    /// <summary>
    /// Bildet den Fingerabdruck. Es wird nichts nachgeladen.
    /// </summary>
    public static string Bilde(
        Dokument rechnung,
        IEnumerable<ZahlungseingangModel> zahlungen,
        IEnumerable<MahnungModel> registerzeilen,
        IEnumerable<MahnVorbereitung> vorbereitungen,
        IEnumerable<Dokument> korrekturen)
    {
        // Only the invoice is checked here. Null collections are accepted and later treated as
        // empty.
        ArgumentNullException.ThrowIfNull(rechnung);
        var text = KanonischerText(rechnung, zahlungen, registerzeilen, vorbereitungen, korrekturen);
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        // SHA-256 gives 32 bytes, which is 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Der kanonische Text selbst. Wird von <see cref="Bilde"/> gehasht.
    ///
    /// Eingeschlossen ist:
    ///   - die Rechnung selbst (ID, Nr, Datum, Brutto, Storno, Dokumentstatus,
    ///     Bezahlt-Flag, Mahnstufe, Zahlungsziel, Skonto und die anliegenden Skonto-Felder,
    ///     Kunde),
    ///   - die Zahlungseingänge (ID, Betrag, Datum, Art, Referenz),
    ///   - die Mahnzeilen (ID, Status, Stufe, Datum, Frist, Mahnstopp),
    ///   - die Vorbereitungen (ID, Stufe, Status, Version, Aktiv, Einmalig),
    ///   - die Korrekturbelege (ID, Brutto, Status, Storno).
    /// </summary>
    public static string KanonischerText(
        Dokument rechnung,
        IEnumerable<ZahlungseingangModel> zahlungen,
        IEnumerable<MahnungModel> registerzeilen,
        IEnumerable<MahnVorbereitung> vorbereitungen,
        IEnumerable<Dokument> korrekturen)
    {
        ArgumentNullException.ThrowIfNull(rechnung);

        var sb = new StringBuilder();
        // The version heads the text, so raising Fassung changes every fingerprint, and
        // fingerprints from different versions cannot be compared.
        sb.Append("forderungsfingerabdruck|").Append(Fassung.ToString(CultureInfo.InvariantCulture)).Append('\n');

        sb.Append(Zeile("R",
            ("id", Zahl(rechnung.ID)),
            ("nr", Zahl(rechnung.Nr)),
            ("datum", Tag(rechnung.Datum)),
            ("brutto", Betrag(rechnung.Brutto)),
            ("storniert", Wahr(rechnung.Storniert)),
            ("status", Text(rechnung.DokumentStatus)),
            ("bezahlt", Wahr(rechnung.Bezahlt)),
            ("mahnstufe", Zahl(rechnung.Mahnstufe)),
            ("ziel", Zahl(rechnung.ZahlungszielInTagen)),
            ("skonto", Betrag(rechnung.Skonto)),
            ("skontoprozent", Betrag(rechnung.SkontoPercent)),
            ("skontotage", Zahl(rechnung.SkontoTage)),
            ("skontogenutzt", Wahr(rechnung.SkontoGenutzt)),
            ("skontoreal", Betrag(rechnung.SkontoBetragReal)),
            ("kunde", Zahl(rechnung.KundeId)))).Append('\n');

        Abschnitt(sb, "Z", zahlungen, z => z.Id, z => Zeile("Z",
            ("id", Zahl(z.Id)),
            ("betrag", Betrag(z.Betrag)),
            ("datum", Tag(z.Zahlungsdatum)),
            ("art", Text(z.Zahlungsart)),
            ("ref", Text(z.ExternalReferenceKey))));

        Abschnitt(sb, "M", registerzeilen, m => m.Id, m => Zeile("M",
            ("id", Zahl(m.Id)),
            ("status", m.Status.ToString()),
            ("stufe", Zahl(m.MahnStufe)),
            ("datum", Tag(m.MahnDatum)),
            ("frist", Tag(m.Zahlungsfrist)),
            ("mahnstopp", Wahr(IstMahnstopp(m)))));

        Abschnitt(sb, "V", vorbereitungen, v => v.Id, v => Zeile("V",
            ("id", Zahl(v.Id)),
            ("stufe", Zahl(v.Stufe)),
            ("status", v.Status.ToString()),
            ("version", Zahl(v.Version)),
            ("aktiv", Wahr(v.Aktiv)),
            ("einmalig", Wahr(v.Einmalig))));

        Abschnitt(sb, "K", korrekturen, k => k.ID, k => Zeile("K",
            ("id", Zahl(k.ID)),
            ("brutto", Betrag(k.Brutto)),
            ("status", Text(k.DokumentStatus)),
            ("storniert", Wahr(k.Storniert))));

        return sb.ToString();
    }

    /// <summary>
    /// Eine Mahnzeile gilt als Mahnstopp, wenn ihre Notiz "Mahnstopp" enthält
    /// (ohne Beachtung der Groß-/Kleinschreibung).
    /// </summary>
    private static bool IstMahnstopp(MahnungModel zeile) =>
        (zeile.Notiz ?? string.Empty).Contains("Mahnstopp", StringComparison.OrdinalIgnoreCase);

    private static void Abschnitt<T>(
        StringBuilder sb,
        string kennung,
        IEnumerable<T> zeilen,
        Func<T, int> id,
        Func<T, string> text)
        where T : class
    {
        // A null sequence counts as empty and null rows are dropped. Sorting by ID, then ordinally
        // by row text, makes the hash independent of input order, and rows sharing an ID still
        // land in a fixed order.
        var teile = (zeilen ?? Enumerable.Empty<T>())
            .Where(z => z is not null)
            .Select(z => (id: id(z), text: text(z)))
            .OrderBy(z => z.id)
            .ThenBy(z => z.text, StringComparer.Ordinal)
            .ToList();

        // The count line is written even for an empty section, e.g. "Z#0", so every section stays
        // present and a row cannot be taken for one of the next section.
        sb.Append(kennung).Append('#').Append(teile.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach (var t in teile)
        {
            sb.Append(t.text).Append('\n');
        }
    }

    private static string Zeile(string kennung, params (string schluessel, string wert)[] felder)
    {
        var sb = new StringBuilder(kennung);
        // Fields are written in call order. Reordering or renaming a key changes every hash and so
        // calls for a higher Fassung.
        foreach (var (schluessel, wert) in felder)
        {
            sb.Append('|').Append(schluessel).Append('=').Append(wert);
        }
        return sb.ToString();
    }

    private static string Zahl(int wert) => wert.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Null becomes "-" so it stays distinct from 0.
    /// </summary>
    private static string Zahl(int? wert) => wert.HasValue ? wert.Value.ToString(CultureInfo.InvariantCulture) : "-";

    /// <summary>
    /// Trailing zeros are dropped so the decimal scale does not change the hash: 100.50m and 100.5m
    /// both give "100.5", and 0.00m gives "0".
    /// </summary>
    private static string Betrag(decimal wert) => wert.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the calendar date counts, so a changed time of day leaves the fingerprint unchanged.
    /// </summary>
    private static string Tag(DateTime wert) => wert.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string Tag(DateTime? wert) => wert.HasValue ? Tag(wert.Value) : "-";

    private static string Wahr(bool wert) => wert ? "1" : "0";

    private static string Text(string? wert)
    {
        if (wert is null)
        {
            return "-";
        }

        // Surrounding whitespace is trimmed, so it never changes the hash.
        var gereinigt = wert.Trim();
        // The backslash is escaped first so the later escapes are not doubled. Escaped pipes and
        // line breaks keep a value from looking like a field separator or a new row. The quotes
        // keep a text "-" apart from null.
        return "'" + gereinigt
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("|", "\\|", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal) + "'";
    }
}
