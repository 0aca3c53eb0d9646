/*
 * Thirteen asset classes for the form, with Ungeklaert as zero and therefore the default value.
 */
namespace BribeRio.SharedModels.Tax.Euer.Formular;

public enum AveuerAnlagenklasse
{
    Ungeklaert,
    BesonderesUmlaufvermoegen,
    Kraftfahrzeuge,
    Gebaeude,
    AndereGrundstuecke,
    /// <summary>
    /// The study room appears twice, as a building part and as a land part (ArbeitszimmerBoden).
    /// </summary>
    ArbeitszimmerGebaeude,
    Immateriell,
    Bueroausstattung,
    AndereBewegliche,
    FinanzanlagenTeileinkuenfte,
    GrundUndBoden,
    ArbeitszimmerBoden,
    AndereFinanzanlagen
}
