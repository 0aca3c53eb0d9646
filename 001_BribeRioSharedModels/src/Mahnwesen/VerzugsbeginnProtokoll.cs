/*
 * Stores and reads delay-start notes as logger rows. Eintrag and Widerruf build a row whose
 * Beschreibung is a "Key=Value; ..." text, and LiesEintrag parses one row back into a
 * VerzugsbeginnVermerk. Lies keeps the newest readable note per invoice, and Pruefe checks after a
 * write whether the written note was read back and still decides its invoice. Writing and parsing
 * share Modul, Aktion, DatumsFormat, BelegPraefix and the invariant culture, so a format change on
 * one side breaks the other. Foreign, malformed or incomplete rows are dropped as null rather than
 * throwing.
 */
using BribeRio.SharedModels.Buchhaltung;
using System.Globalization;
using System.Reflection;

namespace BribeRio.SharedModels.Mahnwesen
{
    /// <summary>
    /// Inhalt eines gelesenen Verzugsbeginn-Eintrags: der aktenbelegte Datumsvermerk.
    /// <see cref="Tag"/> ist <see cref="DateTime.MinValue"/>, wenn ein Widerruf kein Datum trägt.
    /// <see cref="Reihenfolge"/> ist die <see cref="LoggerModel.ID"/> des Protokollsatzes.
    /// </summary>
    public sealed record VerzugsbeginnVermerk(
        int RechnungId,
        DateTime Tag,
        VerzugsbeginnGrund Grund,
        string? Beleg,
        bool Widerrufen,
        DateTime Am,
        Guid Benutzer,
        long Reihenfolge);

    /// <summary>
    /// Der aktenbelegte Datumsvermerk über den Verzugsbeginn einer Forderung.
    ///
    /// <para>
    /// Er liegt firmengebunden im Logger, unter dem Modul <c>Mahnwesen</c> und der Aktion
    /// <c>Verzugsbeginn</c>.
    /// </para>
    ///
    /// <para>
    /// Ein Widerruf ist ein eigener Eintrag, kein Löschen; der jüngste lesbare Eintrag je
    /// Rechnung gilt. Ob ein geschriebener Vermerk gilt, zeigt das Zurücklesen
    /// (<see cref="Pruefe"/>).
    /// </para>
    /// </summary>
    public static class VerzugsbeginnProtokoll
    {
        public const string Modul = "Mahnwesen";
        public const string Aktion = "Verzugsbeginn";

        /// <summary>Höchstlänge der Beschreibung eines Eintrags.</summary>
        public const int MaxLaenge = 199;

        /// <summary>
        /// Fehlt: the written note is unreadable or not among the rows read back. Gilt: it is the
        /// newest note of its invoice. Ueberholt: it is present, but another note of the invoice is
        /// newer.
        /// </summary>
        public enum Rueckleseergebnis { Fehlt, Gilt, Ueberholt }

        /// <summary>
        /// Numbers and dates are written and parsed in the invariant culture, so the text does not
        /// depend on the host culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private const string DatumsFormat = "yyyy-MM-dd";
        private const string BelegPraefix = "; Beleg=";

        public static LoggerModel Eintrag(
            int firmaId, int rechnungId, DateTime tag, VerzugsbeginnGrund grund,
            string? beleg, Guid benutzerId, DateTime jetztUtc)
        {
            // Years up to 1900 are treated as "no date" throughout, so such a note could never be
            // read back as a valid start.
            if (tag.Year <= 1900) throw new ArgumentOutOfRangeException(nameof(tag));
            if (!Enum.IsDefined(grund)) throw new ArgumentOutOfRangeException(nameof(grund));

            // Grund becomes its enum name, which is the only form LiesEintrag accepts.
            return Zeile(firmaId, rechnungId, Beschreibung(rechnungId, tag.Date, grund, false, benutzerId, beleg), benutzerId, jetztUtc);
        }

        /// <summary>
        /// A revocation carries no Grund and only a plausible date. LiesEintrag then reports Grund
        /// as Sonstiges and Tag as DateTime.MinValue when no date was given.
        /// </summary>
        public static LoggerModel Widerruf(
            int firmaId, int rechnungId, Guid benutzerId, DateTime jetztUtc,
            DateTime? widerrufenerTag = null) =>
            Zeile(firmaId, rechnungId,
                Beschreibung(rechnungId, widerrufenerTag is { Year: > 1900 } t ? t.Date : (DateTime?)null, null, true, benutzerId, null), benutzerId, jetztUtc);

        /// <summary>
        /// Dekodiert einen einzelnen Eintrag; was nicht lesbar ist, wird <see langword="null"/>.
        /// </summary>
        public static VerzugsbeginnVermerk? LiesEintrag(LoggerModel? e, int firmaId)
        {
            if (e is null || firmaId <= 0) return null;
            // Both ObjektID and FirmaID must equal firmaId, matching how Zeile writes them; rows
            // of other modules or companies are ignored.
            if (!string.Equals(e.Modul, Modul, StringComparison.Ordinal)
                || !string.Equals(e.Aktion, Aktion, StringComparison.Ordinal)
                || e.ObjektID != firmaId || e.FirmaID != firmaId)
                return null;

            Dictionary<string, string> f = Felder(e.Beschreibung);
            // NumberStyles.None rejects signs, whitespace and separators, so only plain digits
            // such as "42" pass.
            if (!f.TryGetValue("Rechnung", out string? rech) || !int.TryParse(rech, NumberStyles.None, Inv, out int rechnungId) || rechnungId <= 0)
                return null;

            if (!f.TryGetValue("Widerruf", out string? wid) || wid is not "0" and not "1") return null;
            bool widerruf = wid == "1";

            DateTime? tag = null;
            if (f.TryGetValue("Beginn", out string? beginn))
            {
                // An unparsable Beginn makes a normal note unreadable. On a revocation it is
                // simply ignored.
                if (DateTime.TryParseExact(beginn, DatumsFormat, Inv, DateTimeStyles.None, out DateTime d) && d.Year > 1900)
                    tag = d.Date;
                else if (!widerruf)
                    return null;
            }

            VerzugsbeginnGrund grund = VerzugsbeginnGrund.Sonstiges;
            if (!widerruf)
            {
                // The name check comes before Enum.Parse because Enum.Parse would also accept
                // digit strings such as "2" or undefined numbers.
                if (tag is null || !f.TryGetValue("Grund", out string? g) || !IstGrundName(g)) return null;
                grund = Enum.Parse<VerzugsbeginnGrund>(g);
            }

            // Without a readable Benutzer field, the row's UserID is used instead.
            Guid benutzer = f.TryGetValue("Benutzer", out string? ben) && Guid.TryParse(ben, out Guid b)
                ? b
                : e.UserID;

            string? beleg = f.TryGetValue("Beleg", out string? bel) && bel.Length > 0 ? Uri.UnescapeDataString(bel) : null;

            return new VerzugsbeginnVermerk(
                rechnungId, tag ?? DateTime.MinValue, grund, beleg, widerruf,
                e.Datum, benutzer, e.ID);
        }

        /// <summary>
        /// Der je Rechnung jüngste lesbare Datumsvermerk. Unlesbare Einträge bleiben unberücksichtigt.
        /// </summary>
        public static IReadOnlyDictionary<int, VerzugsbeginnVermerk> Lies(IEnumerable<LoggerModel>? eintraege, int firmaId)
        {
            Dictionary<int, VerzugsbeginnVermerk> je = new();
            foreach (LoggerModel e in eintraege ?? Enumerable.Empty<LoggerModel>())
            {
                VerzugsbeginnVermerk? v = LiesEintrag(e, firmaId);
                if (v is null) continue;
                // A readable revocation also replaces older notes, so the newest entry may be
                // Widerrufen. Verzugsbeginn.Ermittle then falls back to the default rule.
                if (!je.TryGetValue(v.RechnungId, out VerzugsbeginnVermerk? bisher) || IstNeuer(v, bisher))
                    je[v.RechnungId] = v;
            }
            return je;
        }

        public static Rueckleseergebnis Pruefe(IEnumerable<LoggerModel>? gelesen, int firmaId, LoggerModel geschrieben)
        {
            ArgumentNullException.ThrowIfNull(geschrieben);
            VerzugsbeginnVermerk? soll = LiesEintrag(geschrieben, firmaId);
            if (soll is null) return Rueckleseergebnis.Fehlt;

            // The list is materialized because it is enumerated twice: once for the presence check
            // and once in Lies.
            List<LoggerModel> liste = (gelesen ?? Enumerable.Empty<LoggerModel>()).ToList();

            // The comparison is by content (GleicherInhalt), not by ID or timestamp, because the
            // freshly built row has no stored ID yet. An identical note written again later
            // therefore also counts as present.
            if (!liste.Select(e => LiesEintrag(e, firmaId)).Any(v => v is not null && GleicherInhalt(v, soll)))
                return Rueckleseergebnis.Fehlt;

            // Der jüngste lesbare Eintrag der Rechnung muss dem eigenen entsprechen.
            return Lies(liste, firmaId).TryGetValue(soll.RechnungId, out VerzugsbeginnVermerk? jongster) && GleicherInhalt(jongster, soll)
                ? Rueckleseergebnis.Gilt
                : Rueckleseergebnis.Ueberholt;
        }

        private static LoggerModel Zeile(int firmaId, int rechnungId, string beschreibung, Guid benutzerId, DateTime jetztUtc)
        {
            if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));
            if (rechnungId <= 0) throw new ArgumentOutOfRangeException(nameof(rechnungId));

            // Datum is only marked as UTC, not converted, so the caller must pass a time that is
            // already UTC.
            return new()
            {
                Modul = Modul,
                Aktion = Aktion,
                ObjektID = firmaId,
                FirmaID = firmaId,
                Beschreibung = beschreibung,
                UserID = benutzerId,
                Datum = DateTime.SpecifyKind(jetztUtc, DateTimeKind.Utc)
            };
        }

        private static string Beschreibung(int rechnungId, DateTime? tag, VerzugsbeginnGrund? grund, bool widerruf, Guid benutzerId, string? beleg)
        {
            // Example: invoice 42, a Beginn, Grund=Zahlungsaufschub, Widerruf=0 and a GUID make a
            // header of 113 characters. That leaves 199 − 113 − 8 = 78 characters for the masked
            // Beleg. If no space is left, the Beleg is omitted entirely.
            List<string> teile = new() { "Rechnung=" + rechnungId.ToString(Inv) };
            if (tag.HasValue) teile.Add("Beginn=" + tag.Value.ToString(DatumsFormat, Inv));
            if (grund.HasValue) teile.Add("Grund=" + grund.Value);
            teile.Add("Widerruf=" + (widerruf ? "1" : "0"));
            teile.Add("Benutzer=" + benutzerId.ToString("D"));

            string kopf = string.Join("; ", teile);

            // Der freie Beleg geht maskiert hinein und wird auf den verbleibenden Platz gekürzt.
            int platz = MaxLaenge - kopf.Length - BelegPraefix.Length;
            string belegText = Maskiere(beleg?.Trim() ?? string.Empty, platz);

            // Masking turns ';' and '=' in the Beleg into %3B and %3D, so Felder still splits the
            // fields correctly.
            return belegText.Length == 0 ? kopf : kopf + BelegPraefix + belegText;
        }

        /// <summary>
        /// Maskiert den Text und kürzt ihn, bis die maskierte Form in <paramref name="platz"/>
        /// passt. Ein Ersatzzeichenpaar wird dabei nie getrennt.
        /// </summary>
        private static string Maskiere(string text, int platz)
        {
            if (platz <= 0 || text.Length == 0) return string.Empty;
            // Masked text is never shorter than the raw text, so cutting to platz characters first
            // saves useless attempts.
            string teil = text.Length > platz ? text[..platz] : text;
            while (teil.Length > 0)
            {
                // A trailing high surrogate would be masked without its partner, so it is removed
                // first. A trailing low surrogate is removed by the next step, after which its
                // high surrogate follows.
                if (char.IsHighSurrogate(teil[^1]))
                {
                    teil = teil[..^1];
                    continue;
                }
                string masked = Uri.EscapeDataString(teil);
                // Example: "ä" becomes "%C3%A4", six characters. With platz 5 it is dropped and
                // the result is empty.
                if (masked.Length <= platz) return masked;
                teil = teil[..^1];
            }
            return string.Empty;
        }

        private static bool IstGrundName(string text) =>
            Enum.GetNames<VerzugsbeginnGrund>().Contains(text, StringComparer.Ordinal);

        /// <summary>
        /// Ist <paramref name="neu"/> der bestimmende Vermerk gegenüber dem bisherigen?
        /// Tragen beide eine Reihenfolge, entscheidet sie; sonst der Zeitstempel.
        /// </summary>
        private static bool IstNeuer(VerzugsbeginnVermerk neu, VerzugsbeginnVermerk bisher) =>
            neu.Reihenfolge > 0 && bisher.Reihenfolge > 0
                ? neu.Reihenfolge > bisher.Reihenfolge
                : neu.Am >= bisher.Am;

        /// <summary>Betriebliche Gleichheit: derselbe Vermerk, nicht dieselben Schreibbytes.</summary>
        private static bool GleicherInhalt(VerzugsbeginnVermerk a, VerzugsbeginnVermerk b) =>
            a.RechnungId == b.RechnungId && a.Tag == b.Tag && a.Grund == b.Grund
            && a.Widerrufen == b.Widerrufen && a.Benutzer == b.Benutzer
            && string.Equals(a.Beleg, b.Beleg, StringComparison.Ordinal);

        private static Dictionary<string, string> Felder(string? beschreibung)
        {
            Dictionary<string, string> felder = new(StringComparer.Ordinal);
            // Only the first '=' splits key from value. Parts without '=' or with an empty key are
            // skipped, and a repeated key overwrites the earlier value.
            foreach (string teil in (beschreibung ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int gleich = teil.IndexOf('=');
                if (gleich > 0) felder[teil[..gleich].Trim()] = teil[(gleich + 1)..].Trim();
            }
            return felder;
        }
    }
}
