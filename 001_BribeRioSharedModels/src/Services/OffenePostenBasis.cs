/*
 * Returns a document's open base amount: zero for a null document, zero for a "Rechnungskorrektur"
 * whose correction direction is neutral, the requested gross for an "Abschlagsrechnung" when that
 * amount is determinable, and otherwise the document's gross.
 */
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Die offene Basissumme eines Belegs.
/// </summary>
public static class OffenePostenBasis
{
    public static decimal Ursprungsbetrag(Dokument? d)
    {
        if (d is null) return 0m;

        if (string.Equals(d.DokumentTyp?.Trim(), "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase))
        {
            var korrektur = KorrekturFuehrungsregel.Lies(d);
            if (korrektur.Richtung.GetValueOrDefault() == KorrekturRichtung.Neutral) return 0m;
        }

        if (string.Equals(d.DokumentTyp?.Trim(), "Abschlagsrechnung",
                StringComparison.OrdinalIgnoreCase))
        {
            var forderung = AnzahlungsBetragRegel.GefordertLautBeleg(d);
            // When the requested amount is not determinable, control falls through to d.Brutto.
            if (forderung.IstBestimmbar) return forderung.Brutto;
        }

        return d.Brutto;
    }
}
