/*
 * Maps the editable BelegModel properties to their column names and reads or writes one such field
 * given its property name. SpaltenNamen, Lies and Setze list the same twelve properties, so a
 * field added to one of them has to be added to the other two as well. Lies returns the value
 * boxed as object, and Setze casts such an object back into the property; the two are meant to be
 * used as a pair, with a value from Lies fed back into Setze.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Belege;

/// <summary>
/// Gemeinsames Wissen ueber die im Beleg-Editor bearbeitbaren Felder: die
/// Spaltennamen je Eigenschaft sowie Lesen und Setzen eines Feldes über
/// seinen Namen.
/// </summary>
public static class BelegFelder
{
    /// <summary>Spaltenname je Eigenschaft des Belegs.</summary>
    public static readonly IReadOnlyDictionary<string, string> SpaltenNamen =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [nameof(BelegModel.Kategorie)] = "kategorie",
            [nameof(BelegModel.KategorieId)] = "kategorieId",
            [nameof(BelegModel.Sachkonto)] = "sachkonto",
            [nameof(BelegModel.Gegenkonto)] = "gegenkonto",
            [nameof(BelegModel.Kostenstelle1)] = "kostenstelle1",
            [nameof(BelegModel.SteuersatzProzent)] = "steuersatzprozent",
            [nameof(BelegModel.ZahlungsArt)] = "ZahlungsArt",
            [nameof(BelegModel.Geldkonto)] = "geldkonto",
            [nameof(BelegModel.ZahlungsempfaengerName)] = "zahlungsempfaengerName",
            [nameof(BelegModel.IstZuPruefen)] = "IstZuPruefen",
            [nameof(BelegModel.Archiviert)] = "archiviert",
            [nameof(BelegModel.Belegtyp)] = "belegtyp",
        };

    /// <summary>Der Wert einer Spalte als <c>object</c>. Eine unbekannte Spalte
    /// ist ein Programmierfehler (<see cref="InvalidOperationException"/>).</summary>
    public static object? Lies(BelegModel b, string property) => property switch
    {
        nameof(BelegModel.Kategorie) => b.Kategorie,
        nameof(BelegModel.KategorieId) => b.KategorieId,
        nameof(BelegModel.Sachkonto) => b.Sachkonto,
        nameof(BelegModel.Gegenkonto) => b.Gegenkonto,
        nameof(BelegModel.Kostenstelle1) => b.Kostenstelle1,
        nameof(BelegModel.SteuersatzProzent) => b.SteuersatzProzent,
        nameof(BelegModel.ZahlungsArt) => b.ZahlungsArt,
        nameof(BelegModel.Geldkonto) => b.Geldkonto,
        nameof(BelegModel.ZahlungsempfaengerName) => b.ZahlungsempfaengerName,
        nameof(BelegModel.IstZuPruefen) => b.IstZuPruefen,
        nameof(BelegModel.Archiviert) => b.Archiviert,
        nameof(BelegModel.Belegtyp) => b.Belegtyp,
        _ => throw new InvalidOperationException($"Unbekanntes Feld: {property}"),
    };

    /// <summary>Setzt den Wert einer Spalte – das Gegenstück zu
    /// <see cref="Lies"/>, mit demselben Feldkatalog. Eine unbekannte Spalte
    /// ist ein Fehler (<see cref="InvalidOperationException"/>).</summary>
    public static void Setze(BelegModel b, string property, object? wert)
    {
        // The match is on the exact, case-sensitive property name that nameof produces, not on the
        // column names in SpaltenNamen; passing "kategorie" instead of "Kategorie" falls through
        // to the default branch.
        switch (property)
        {
            // Each cast unboxes the object, so the boxed value must have the property's own type:
            // KategorieId needs a boxed int, and a boxed long throws InvalidCastException. A null
            // value is accepted for every nullable target and clears the field.
            case nameof(BelegModel.Kategorie):
                b.Kategorie = (string?)wert; break;
            case nameof(BelegModel.KategorieId):
                b.KategorieId = (int?)wert; break;
            case nameof(BelegModel.Sachkonto):
                b.Sachkonto = (string?)wert; break;
            case nameof(BelegModel.Gegenkonto):
                b.Gegenkonto = (string?)wert; break;
            case nameof(BelegModel.Kostenstelle1):
                b.Kostenstelle1 = (string?)wert; break;
            // SteuersatzProzent must arrive as a decimal; a boxed double such as 19.0 does not
            // unbox to decimal? and throws.
            case nameof(BelegModel.SteuersatzProzent):
                b.SteuersatzProzent = (decimal?)wert; break;
            case nameof(BelegModel.ZahlungsArt):
                b.ZahlungsArt = (string?)wert; break;
            case nameof(BelegModel.Geldkonto):
                b.Geldkonto = (string?)wert; break;
            case nameof(BelegModel.ZahlungsempfaengerName):
                b.ZahlungsempfaengerName = (string?)wert; break;
            // IstZuPruefen and Archiviert are non-nullable, so the value must be a boxed bool and
            // never null.
            case nameof(BelegModel.IstZuPruefen):
                b.IstZuPruefen = (bool)wert!; break;
            case nameof(BelegModel.Archiviert):
                b.Archiviert = (bool)wert!; break;
            case nameof(BelegModel.Belegtyp):
                b.Belegtyp = (Belegtyp?)wert; break;
            // Mirrors the default branch of Lies, so a name unknown to one method is also unknown
            // to the other.
            default:
                throw new InvalidOperationException($"Unbekanntes Feld: {property}");
        }
    }
}
