/*
 * Holds the input and result shapes for the Sz annex. SzArbeitsstand2026 collects carry-forwards,
 * prior years, loans, interest items, source assignments and correction inputs. SzErgebnis2026 and
 * SzJahresErgebnis2026 carry per-year totals, field contributions, notes and a Rechenweg text. No
 * calculation happens here, and the types refer to one another only through plain string ids with
 * no enforced link.
 */
namespace BribeRio.SharedModels.Tax.Euer.Formular;

public sealed class SzArbeitsstand2026
{
    /// <summary>
    /// Defaults to 2025, one year before the 2026 form year. New SzVorjahr2026 entries also start
    /// at 2025 until they are changed.
    /// </summary>
    public int Vortragsjahr { get; set; } = 2025;
    public decimal? VortragUeberUnterentnahmen { get; set; }
    public decimal? VortragEntnahmen { get; set; }
    public decimal? VortragEinlagen { get; set; }
    public string VortragsNachweis { get; set; } = "";
    public bool VortraegeGeprueft { get; set; }
    public bool JahresdatenVollstaendig { get; set; }
    public bool QuellenabgleichBestaetigt { get; set; }
    public List<SzVorjahr2026> Vorjahre { get; set; } = [];
    public List<SzDarlehen2026> Darlehen { get; set; } = [];
    public List<SzZins2026> Zinsen { get; set; } = [];
    public List<SzQuellenzuordnung2026> Quellenzuordnungen { get; set; } = [];
    public bool GewinnkorrekturenGeprueft { get; set; }
    public decimal? SteuerfreieGewinne { get; set; }
    public decimal? WeitereNichtAbziehbareAusgaben { get; set; }
    public decimal? Beteiligungskorrektur { get; set; }
    public decimal? VeraeusserungsAufgabeErgebnis { get; set; }
    /// <summary>
    /// Uebergangskorrektur is the only non-nullable amount among the correction inputs, so it reads
    /// 0 rather than null when nothing has been entered.
    /// </summary>
    public decimal Uebergangskorrektur { get; set; }
    public string KorrekturNachweis { get; set; } = "";
}

public sealed class SzVorjahr2026
{
    public int Jahr { get; set; } = 2025;
    public decimal? Gewinn { get; set; }
    public decimal? Entnahmen { get; set; }
    public decimal? Einlagen { get; set; }
    public string Nachweis { get; set; } = "";
}

public sealed class SzDarlehen2026
{
    /// <summary>
    /// Each new loan gets a fresh 32-digit GUID id. DarlehenId on SzZins2026 and
    /// SzQuellenzuordnung2026 is a plain string that must be set to match it; nothing here checks
    /// that it does.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Bezeichnung { get; set; } = "";
    public string Kreditgeber { get; set; } = "";
    public decimal? Anfangsschuld { get; set; }
    public decimal? Auszahlungen { get; set; }
    public decimal? Tilgungen { get; set; }
    public decimal? Endschuld { get; set; }
    public string Nachweis { get; set; } = "";
    public bool BetrieblicheKapitalbewegungenGeprueft { get; set; }
}

public sealed class SzZins2026
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string DarlehenId { get; set; } = "";
    public SzZinsart2026 Art { get; set; }
    public string Bezeichnung { get; set; } = "";
    public decimal? Betrag { get; set; }
    /// <summary>
    /// Unlike Betrag, this share is not nullable and starts at 0.
    /// </summary>
    public decimal NichtAbziehbarerAnteil { get; set; }
    public string KorrekturZielfeldId { get; set; } = "";
    public bool AnlagefinanzierungAndereZeile { get; set; }
    public string AndereZielfeldId { get; set; } = "";
    public bool BereitsInAnderenAusgabenEnthalten { get; set; }
    public string EnthaltenNachweis { get; set; } = "";
    public bool VoraussetzungenGeprueft { get; set; }
    public string Nachweis { get; set; } = "";
}

public sealed class SzQuellenzuordnung2026
{
    public SzQuellenart2026 Art { get; set; }
    public string QuellId { get; set; } = "";
    public string DarlehenId { get; set; } = "";
    public string ZinsId { get; set; } = "";
    public decimal? Betrag { get; set; }
    public string Begruendung { get; set; } = "";
}

public sealed class SzErgebnis2026
{
    /// <summary>
    /// Keys are compared ordinally. The three collections are get-only and created with the object,
    /// so callers fill them but never replace them.
    /// </summary>
    public Dictionary<string, decimal> Feldbeitraege { get; } = new(StringComparer.Ordinal);
    public List<EuerFormularHinweis> Hinweise { get; } = [];
    public List<SzJahresErgebnis2026> Jahre { get; } = [];
    public string Rechenweg { get; set; } = "";
}

public sealed class SzJahresErgebnis2026
{
    public int Jahr { get; set; }
    public decimal Gewinn { get; set; }
    public decimal Entnahmen { get; set; }
    public decimal Einlagen { get; set; }
    /// <summary>
    /// Plain values with no arithmetic in this type. Whoever builds the result sets each yearly
    /// figure and its cumulative counterpart.
    /// </summary>
    public decimal UeberUnterentnahmen { get; set; }
    public decimal KumulierteUeberUnterentnahmen { get; set; }
    public decimal KumulierteEntnahmen { get; set; }
    public decimal KumulierteEinlagen { get; set; }
}
