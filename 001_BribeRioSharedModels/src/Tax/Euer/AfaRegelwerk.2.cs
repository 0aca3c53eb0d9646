/*
 * Holds a set of AfA rules and answers which version of a rule applies on a given day. Invalid
 * entries are filtered out once at construction. ZumStichtag is the core lookup, and
 * WertZumStichtag and AlleZumStichtag are built on it. BisHorizont returns a new, smaller set
 * rather than changing this one. AusAuftrag supplies a fixed register whose source text contains
 * none of the publication markers AfaRegel.StandAus looks for, so every rule built from it reports
 * Stand Offen.
 */
namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Sammlung der AfA-Regeln mit ihren Gültigkeitszeiträumen.
/// </summary>
public sealed class AfaRegelwerk
{
    public const string QuelleAuftrag = "Auftrag vom 26.08.2026";

    private readonly List<AfaRegel> _regeln;
    private string? _fingerabdruck;

    public AfaRegelwerk(IEnumerable<AfaRegel> regeln)
    {
        // A null sequence counts as empty, and null entries or blank RegelIds are dropped here so
        // that no lookup has to guard against them later.
        _regeln = (regeln ?? Enumerable.Empty<AfaRegel>())
            .Where(r => r != null && !string.IsNullOrWhiteSpace(r.RegelId))
            .ToList();
    }

    public IReadOnlyList<AfaRegel> Alle => _regeln.AsReadOnly();
    /// <summary>
    /// The fingerprint is computed on first access and then cached; this holds because _regeln is
    /// not changed after the constructor in this class.
    /// </summary>
    public string Fingerabdruck => _fingerabdruck ??= AfaRegelFingerabdruck.Bilde(_regeln);

    /// <summary>
    /// Nur die Regeln, deren Gültigkeitsbeginn nicht nach <paramref name="horizont"/> liegt.
    /// </summary>
    public AfaRegelwerk BisHorizont(DateTime horizont)
    {
        // Only the date part is compared, so a rule starting later on the horizon day is still
        // kept.
        var tag = horizont.Date;
        // Building a new instance gives the filtered set its own fingerprint instead of reusing
        // this one's cached value.
        return new AfaRegelwerk(_regeln.Where(r => r.GueltigVon.Date <= tag));
    }

    /// <summary>
    /// Liest eine Regel zum Stichtag — nur innerhalb des Gültigkeitszeitraums.
    /// Die Reihenfolge der hinterlegten Eingabe ist für das Ergebnis ohne Bedeutung.
    ///
    /// Die neueste Gültigkeit gewinnt. Sind mehrere Fassungen mit demselben Gültigkeitsbeginn
    /// voneinander verschieden, gibt es <b>kein</b> Ergebnis.
    /// </summary>
    public AfaRegel? ZumStichtag(string regelId, DateTime? stichtag)
    {
        // A blank id or a missing day yields no rule rather than an exception.
        if (string.IsNullOrWhiteSpace(regelId) || stichtag == null)
        {
            return null;
        }

        var tag = stichtag.Value.Date;
        // Ids match case-insensitively and GueltigBis is inclusive; a missing GueltigBis means the
        // rule is open-ended. If one rule is valid from DateTime.MinValue and another with the
        // same id from a later start, and both cover the day, the later start sorts first.
        var kandidaten = _regeln
            .Where(r => string.Equals(r.RegelId, regelId, StringComparison.OrdinalIgnoreCase))
            .Where(r => r.GueltigVon.Date <= tag)
            .Where(r => !r.GueltigBis.HasValue || r.GueltigBis.Value.Date >= tag)
            .OrderByDescending(r => r.GueltigVon)
            .ToList();

        if (kandidaten.Count == 0)
        {
            return null;
        }

        var bester = kandidaten[0];
        // Versions sharing the winning start date are compared by their fingerprint line. Two
        // identical entries collapse to one, so the first is returned; if they differ, for example
        // only in Wert, the count is 2 and the lookup is treated as undecidable.
        var gleicheFassungen = kandidaten
            .Where(r => r.GueltigVon.Date == bester.GueltigVon.Date)
            .Select(AfaRegelFingerabdruck.Zeile)
            .Distinct(StringComparer.Ordinal)
            .Count();

        return gleicheFassungen > 1 ? null : bester;
    }

    public decimal? WertZumStichtag(string regelId, DateTime? stichtag)
    {
        // Returns null both when no rule applies and when the applicable rule has no stored value,
        // so callers cannot tell these cases apart here.
        return ZumStichtag(regelId, stichtag)?.Wert;
    }

    public IReadOnlyList<AfaRegel> AlleZumStichtag(DateTime? stichtag)
    {
        if (stichtag == null)
        {
            return Array.Empty<AfaRegel>();
        }

        // Each case-insensitively distinct id is resolved once. Ids that are not valid on the day,
        // or whose versions conflict, drop out, and the result is ordered by RegelId.
        return _regeln
            .Select(r => r.RegelId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(id => ZumStichtag(id, stichtag))
            .Where(r => r != null)
            .Select(r => r!)
            .OrderBy(r => r.RegelId, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Coverage-Register genau nach dem geprüften Auftrag. Keine Werte werden erfunden.</summary>
    public static AfaRegelwerk AusAuftrag()
    {
        // Entries with a null Wert are open rather than zero. The two degressive rules are limited
        // to a fixed window, and the rest start at DateTime.MinValue, so they match any day.
        return new AfaRegelwerk(new[]
        {
            new AfaRegel { RegelId = "AFA-GWG-GRENZE", Bezeichnung = "GWG-Grenze", Wert = 800m, Rechtsgrundlage = "§ 6 Abs. 2 EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
            new AfaRegel { RegelId = "AFA-GWG-AUFZEICHNUNGSGRENZE", Bezeichnung = "GWG-Aufzeichnungsgrenze", Wert = null, Rechtsgrundlage = "§ 6 Abs. 2 Satz 4 EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
            new AfaRegel { RegelId = "AFA-SAMMELPOSTEN-UNTERGRENZE", Bezeichnung = "Sammelposten-Untergrenze", Wert = 250m, Rechtsgrundlage = "§ 6 Abs. 2a EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
            new AfaRegel { RegelId = "AFA-SAMMELPOSTEN-OBERGRENZE", Bezeichnung = "Sammelposten-Obergrenze", Wert = 1000m, Rechtsgrundlage = "§ 6 Abs. 2a EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
            new AfaRegel { RegelId = "AFA-SAMMELPOSTEN-JAHRE", Bezeichnung = "Sammelposten-Auflösungsdauer", Wert = 5m, Einheit = AfaRegelEinheit.Jahre, Rechtsgrundlage = "§ 6 Abs. 2a EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.VerschiebtNurZeitlich },
            new AfaRegel { RegelId = "AFA-DEGRESSIV-SATZ", Bezeichnung = "Degressiver AfA-Satz", Wert = null, Rechtsgrundlage = "§ 7 Abs. 2 EStG", Quelle = QuelleAuftrag, Einheit = AfaRegelEinheit.Unbekannt, GueltigVon = new DateTime(2025, 7, 1), GueltigBis = new DateTime(2027, 12, 31), Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
            new AfaRegel { RegelId = "AFA-DEGRESSIV-DECKEL", Bezeichnung = "Deckel der degressiven AfA", Wert = null, Einheit = AfaRegelEinheit.Unbekannt, Rechtsgrundlage = "§ 7 Abs. 2 EStG", Quelle = QuelleAuftrag, GueltigVon = new DateTime(2025, 7, 1), GueltigBis = new DateTime(2027, 12, 31), Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
            new AfaRegel { RegelId = "AFA-EFAHRZEUG-SONDERABSCHREIBUNG", Bezeichnung = "E-Fahrzeug-Sonderabschreibung", Wert = null, Einheit = AfaRegelEinheit.Unbekannt, Rechtsgrundlage = "§ 7c EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
            new AfaRegel { RegelId = "AFA-7G-GEWINNGRENZE", Bezeichnung = "Gewinngrenze für den Investitionsabzugsbetrag", Wert = null, Einheit = AfaRegelEinheit.Betrag, Rechtsgrundlage = "§ 7g Abs. 1 EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.SchaltetDieBehandlungUm },
            new AfaRegel { RegelId = "AFA-ND-COMPUTERHARDWARE", Bezeichnung = "Nutzungsdauer Computerhardware", Wert = null, Einheit = AfaRegelEinheit.Jahre, Rechtsgrundlage = "§ 7 Abs. 1 EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.VerschiebtNurZeitlich },
            new AfaRegel { RegelId = "AFA-ABGANG-JAHRESSCHEIBE", Bezeichnung = "AfA im Abgangsjahr", Wert = null, Rechtsgrundlage = "§ 7 Abs. 1 Satz 4 EStG", Quelle = QuelleAuftrag, GueltigVon = DateTime.MinValue, Wirkung = AfaRegelWirkung.VerschiebtNurZeitlich }
        });
    }
}
