/*
 * Gives read and write access by name to fifteen BelegModel properties and maps each to a column
 * name. Lies, Setze and SpaltenNamen cover the same property names, matched ordinally against the
 * nameof spellings. A caller can therefore read a value, write a value and look up the column from
 * one property string. Any unlisted name makes Lies and Setze throw InvalidOperationException.
 */
namespace BribeRio.SharedModels.Belege;

public static class BelegFelder
{
    /// <summary>
    /// Values come back boxed, with null for unset nullable properties; matching is case-sensitive.
    /// </summary>
    public static object? Lies(BelegModel b, string property) => property switch
    {
        nameof(BelegModel.Kategorie)             => b.Kategorie,
        nameof(BelegModel.KategorieId)           => b.KategorieId,
        nameof(BelegModel.Sachkonto)             => b.Sachkonto,
        nameof(BelegModel.Gegenkonto)            => b.Gegenkonto,
        nameof(BelegModel.Kostenstelle1)         => b.Kostenstelle1,
        nameof(BelegModel.SteuersatzProzent)     => b.SteuersatzProzent,
        nameof(BelegModel.ZahlungsArt)           => b.ZahlungsArt,
        nameof(BelegModel.Geldkonto)             => b.Geldkonto,
        nameof(BelegModel.ZahlungsempfaengerName)=> b.ZahlungsempfaengerName,
        nameof(BelegModel.IstZuPruefen)          => b.IstZuPruefen,
        nameof(BelegModel.Archiviert)            => b.Archiviert,
        nameof(BelegModel.Belegtyp)              => b.Belegtyp,
        nameof(BelegModel.KontierungQuelle)      => b.KontierungQuelle,
        nameof(BelegModel.KontierungBestaetigtVon) => b.KontierungBestaetigtVon,
        nameof(BelegModel.KontierungBestaetigtAm)  => b.KontierungBestaetigtAm,
        _ => throw new InvalidOperationException("Unbekanntes Feld: " + property),
    };

    /// <summary>
    /// wert must be boxed as the property's exact type, because unboxing does not convert. A boxed
    /// long for KategorieId or a double for SteuersatzProzent throws InvalidCastException.
    /// </summary>
    public static void Setze(BelegModel b, string property, object? wert)
    {
        switch (property)
        {
            case nameof(BelegModel.Kategorie):             b.Kategorie             = (string?)wert; return;
            case nameof(BelegModel.KategorieId):           b.KategorieId           = (int?)wert;    return;
            case nameof(BelegModel.Sachkonto):             b.Sachkonto             = (string?)wert; return;
            case nameof(BelegModel.Gegenkonto):            b.Gegenkonto            = (string?)wert; return;
            case nameof(BelegModel.Kostenstelle1):         b.Kostenstelle1         = (string?)wert; return;
            case nameof(BelegModel.SteuersatzProzent):     b.SteuersatzProzent     = (decimal?)wert;return;
            case nameof(BelegModel.ZahlungsArt):           b.ZahlungsArt           = (string?)wert; return;
            case nameof(BelegModel.Geldkonto):             b.Geldkonto             = (string?)wert; return;
            case nameof(BelegModel.ZahlungsempfaengerName):b.ZahlungsempfaengerName= (string?)wert; return;
            // IstZuPruefen, Archiviert and KontierungQuelle are non-nullable, so a null wert for
            // them throws NullReferenceException when unboxed.
            case nameof(BelegModel.IstZuPruefen):          b.IstZuPruefen          = (bool)wert!;   return;
            case nameof(BelegModel.Archiviert):            b.Archiviert            = (bool)wert!;   return;
            case nameof(BelegModel.Belegtyp):              b.Belegtyp              = (Enums.Belegtyp?)wert; return;
            case nameof(BelegModel.KontierungQuelle):      b.KontierungQuelle      = (Enums.KontierungsHerkunft)wert!; return;
            case nameof(BelegModel.KontierungBestaetigtVon): b.KontierungBestaetigtVon = (Guid?)wert;       return;
            case nameof(BelegModel.KontierungBestaetigtAm):  b.KontierungBestaetigtAm  = (DateTime?)wert;   return;
            default: throw new InvalidOperationException("Unbekanntes Feld: " + property);
        }
    }

    /// <summary>
    /// Column names follow no single rule of casing or style, so they come from this table rather
    /// than from the property name. For example, ZahlungsArt keeps its capitals while
    /// KontierungQuelle becomes kontierung_quelle.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SpaltenNamen =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [nameof(BelegModel.Kategorie)]              = "kategorie",
            [nameof(BelegModel.KategorieId)]            = "kategorieId",
            [nameof(BelegModel.Sachkonto)]              = "sachkonto",
            [nameof(BelegModel.Gegenkonto)]             = "gegenkonto",
            [nameof(BelegModel.Kostenstelle1)]          = "kostenstelle1",
            [nameof(BelegModel.SteuersatzProzent)]      = "steuersatzprozent",
            [nameof(BelegModel.ZahlungsArt)]            = "ZahlungsArt",
            [nameof(BelegModel.Geldkonto)]              = "geldkonto",
            [nameof(BelegModel.ZahlungsempfaengerName)] = "zahlungsempfaengerName",
            [nameof(BelegModel.IstZuPruefen)]           = "IstZuPruefen",
            [nameof(BelegModel.Archiviert)]             = "archiviert",
            [nameof(BelegModel.Belegtyp)]               = "belegtyp",
            [nameof(BelegModel.KontierungQuelle)]      = "kontierung_quelle",
            [nameof(BelegModel.KontierungBestaetigtVon)] = "kontierung_bestaetigt_von",
            [nameof(BelegModel.KontierungBestaetigtAm)]  = "kontierung_bestaetigt_am",
        };
}
