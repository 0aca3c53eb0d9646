/*
 * Holds a fixed table that links each internal sales-tax return position to its official form code
 * for one tax year, with a source and a confirmation flag. Entries are built through Neu, which
 * fixes the form type, the year and a validity window spanning that year. Resolve looks an entry
 * up by position, year and form type. Unbestaetigte lists the entries of a year that are still
 * unconfirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Zeitlich gültige Zuordnung zwischen fachlicher UStVA-Position und behördlicher Kennzahl.
/// </summary>
public sealed class TaxFormFieldMapping
{
    public string FormType { get; init; } = "UStVA";
    public int TaxYear { get; init; }
    public UStVaPosition SemanticField { get; init; }
    /// <summary>
    /// Null when no official code is assigned; the SteuerfreiUebrige entry keeps null here, with
    /// Bestaetigt false.
    /// </summary>
    public string? OfficialFieldCode { get; init; }
    public string? OfficialTaxFieldCode { get; init; }
    /// <summary>
    /// Holds the official reference for confirmed entries and an explanatory note for the
    /// unconfirmed one.
    /// </summary>
    public string Source { get; init; } = string.Empty;
    public DateTime EffectiveFrom { get; init; }
    public DateTime? EffectiveUntil { get; init; }
    public bool Bestaetigt { get; init; }
}

public static class TaxFormMapping
{
    private const string QuelleAmtlich2026 =
        "https://www.bundesfinanzministerium.de/Content/DE/Downloads/BMF_Schreiben/Steuerarten/Umsatzsteuer/2025-12-29-vordruckmuster-USt-voranmeldung-2026.pdf";

    private static readonly List<TaxFormFieldMapping> Mappings = new()
    {
        // Amtliche Kennzahlen sind als Quelle verifiziert.
        Neu(UStVaPosition.SteuerpflichtigRegelsatz, "81", null, QuelleAmtlich2026, true),
        Neu(UStVaPosition.SteuerpflichtigErmaessigt, "86", null, QuelleAmtlich2026, true),
        // Die Sammelposition kann Nullsatz und mehrere Steuerbefreiungen nicht voneinander
        // trennen und wird deshalb nicht als bestätigte Form-Kennzahl genutzt.
        Neu(UStVaPosition.SteuerfreiUebrige, null, null,
            "Die alte Sammelposition unterscheidet Nullsatz und Befreiungen mit/ohne Vorsteuerabzug nicht. Vor einer amtlichen Zuordnung aufteilen.",
            false),
        Neu(UStVaPosition.InnergemeinschaftlicheLieferung, "41", null, QuelleAmtlich2026, true),
        Neu(UStVaPosition.Ausfuhrlieferung, "43", null, QuelleAmtlich2026, true),
        Neu(UStVaPosition.Vorsteuer, "66", null, QuelleAmtlich2026, true),
        Neu(UStVaPosition.NichtSteuerbarLeistungsortAusland, "45", null, QuelleAmtlich2026, true),
    };

    private static TaxFormFieldMapping Neu(UStVaPosition feld, string? kz, string? kzSteuer, string quelle, bool bestaetigt) => new()
    {
        FormType = "UStVA", TaxYear = 2026, SemanticField = feld, OfficialFieldCode = kz, OfficialTaxFieldCode = kzSteuer,
        EffectiveFrom = new DateTime(2026, 1, 1), EffectiveUntil = new DateTime(2026, 12, 31), Source = quelle, Bestaetigt = bestaetigt,
    };

    /// <summary>
    /// Returns the first entry that matches all three criteria, comparing the form type
    /// case-insensitively. It returns null for a year not in the table or for a position without an
    /// entry, such as Ignorieren. A returned entry can still carry a null code, so callers must
    /// check OfficialFieldCode or Bestaetigt.
    /// </summary>
    public static TaxFormFieldMapping? Resolve(UStVaPosition feld, int taxYear, string formType = "UStVA")
        => Mappings.FirstOrDefault(m => m.SemanticField == feld && m.TaxYear == taxYear && m.FormType.Equals(formType, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Exposes the whole table with no filter by year or confirmation.
    /// </summary>
    public static IReadOnlyList<TaxFormFieldMapping> Alle => Mappings;

    /// <summary>Zuordnungen des Steuerjahrs, die noch nicht fachlich bestaetigt sind.</summary>
    public static IReadOnlyList<TaxFormFieldMapping> Unbestaetigte(int taxYear)
        => Mappings.Where(m => m.TaxYear == taxYear && !m.Bestaetigt).ToList();
}
