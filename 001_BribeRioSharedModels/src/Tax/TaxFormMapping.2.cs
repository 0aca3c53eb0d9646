/*
 * Holds a fixed in-memory table that links each UStVA reporting position to its official form
 * field codes. Every entry is built by one private factory, so all entries share the same form
 * type, tax year and validity window. Callers look up one entry by position, year and form type,
 * read the whole table, or list a year's unconfirmed entries, which is where a position without
 * official codes shows up.
 */
namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Eintrag der Mapping-Tabelle "fachliche Meldeposition -> amtliches Formularfeld".
/// </summary>
public sealed class TaxFormFieldMapping
{
    public string FormType { get; init; } = "UStVA";
    public int TaxYear { get; init; }
    public UStVaPosition SemanticField { get; init; }
    public string? OfficialFieldCode { get; init; }
    public string? OfficialTaxFieldCode { get; init; }
    public DateTime EffectiveFrom { get; init; }
    public DateTime? EffectiveUntil { get; init; }
    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// Ist die Zuordnung bestaetigt? Solange dieser Wert false ist, darf die Wertung
    /// nicht als "nach amtlicher Anleitung richtig" dargestellt werden.
    /// </summary>
    public bool Bestaetigt { get; init; }
}

/// <summary>
/// Ordnet fachliche Meldepositionen einem amtlichen Formularfeld zu. Der Inhalt ist
/// ein nachvollziehbarer Ausgangsstand und kein Ersatz fuer die amtliche Anleitung.
/// </summary>
public static class TaxFormMapping
{
    private const string QuelleBestand =
        "Aus der bestehenden BribeRio-UStVA uebernommen (UStVAModel/UStVABerechnung).";

    /// <summary>
    /// Holds one entry per position. The foreign place-of-supply entry carries no field codes and
    /// stays unconfirmed, so it is the only entry Unbestaetigte returns for the table's year.
    /// </summary>
    private static readonly List<TaxFormFieldMapping> Mappings =
    [
        Neu(UStVaPosition.SteuerpflichtigRegelsatz, kz: "81", kzSteuer: "83", quelle: QuelleBestand, bestaetigt: true),
        Neu(UStVaPosition.SteuerpflichtigErmaessigt, kz: "86", kzSteuer: "84", quelle: QuelleBestand, bestaetigt: true),
        Neu(UStVaPosition.SteuerfreiUebrige, kz: "35", kzSteuer: null, quelle: QuelleBestand, bestaetigt: true),
        Neu(UStVaPosition.InnergemeinschaftlicheLieferung, kz: "41", kzSteuer: null, quelle: QuelleBestand, bestaetigt: true),
        Neu(UStVaPosition.Ausfuhrlieferung, kz: "43", kzSteuer: null, quelle: QuelleBestand, bestaetigt: true),
        Neu(UStVaPosition.Vorsteuer, kz: "66", kzSteuer: null, quelle: QuelleBestand, bestaetigt: true),
        Neu(UStVaPosition.NichtSteuerbarLeistungsortAusland, kz: null, kzSteuer: null,
            quelle: "UNRESOLVED_USTVA_KZ_FOREIGN -- amtliche Kennziffer je Formularjahr aus der "
                    + "ELSTER-Anleitung zu bestaetigen.", bestaetigt: false),
    ];

    /// <summary>
    /// Returns the first entry matching position, year and form type (case ignored), or null when
    /// that year or form type has no entry. EffectiveFrom and EffectiveUntil are not consulted, and
    /// a match may still have null codes.
    /// </summary>
    public static TaxFormFieldMapping? Resolve(UStVaPosition feld, int taxYear, string formType = "UStVA")
        => Mappings.FirstOrDefault(m => m.SemanticField == feld && m.TaxYear == taxYear
                                        && m.FormType.Equals(formType, StringComparison.OrdinalIgnoreCase));

    public static IReadOnlyList<TaxFormFieldMapping> Alle => Mappings;

    public static IReadOnlyList<TaxFormFieldMapping> Unbestaetigte(int taxYear)
        => Mappings.Where(m => m.TaxYear == taxYear && !m.Bestaetigt).ToList();

    /// <summary>
    /// Fixes the form type, the tax year and a validity window spanning that whole year, so entries
    /// differ only in position, codes, source and confirmation.
    /// </summary>
    private static TaxFormFieldMapping Neu(UStVaPosition feld, string? kz, string? kzSteuer,
        string quelle, bool bestaetigt)
        => new()
        {
            FormType = "UStVA",
            TaxYear = 2026,
            SemanticField = feld,
            OfficialFieldCode = kz,
            OfficialTaxFieldCode = kzSteuer,
            EffectiveFrom = new DateTime(2026, 1, 1),
            EffectiveUntil = new DateTime(2026, 12, 31),
            Source = quelle,
            Bestaetigt = bestaetigt,
        };
}
