using BribeRio.SharedModels.Calculation;

namespace BribeRio.SharedModels.Positionen;

/// <summary>
/// Erkennt Zeilen mit einem Einzelpreis, aber einer Menge von 0.
/// </summary>
/// <remarks>
/// Drucken ist erlaubt — die Zeile geht mit 0,00 in die Summe. Leerzeilen werden nie gemeldet.
///
/// Die Pruefung liegt hier in Shared und nicht im Editor, damit Editor, Oberflaechen und Tests
/// dieselbe Regel benutzen.
/// </remarks>
public static class PreisOhneMenge
{
    /// <summary>Betrag, unter dem eine Menge oder ein Preis als 0 gilt.</summary>
    private static readonly decimal Null = 0.0001m;

    public static bool Ist(Produkt? zeile)
    {
        // A quantity counts as present once its absolute value reaches 0.0001. So 0.00005 counts
        // as no quantity, while -1 counts as a quantity and is never reported.
        if (zeile is null || zeile.IstLeerzeile || Math.Abs(zeile.SelectedAnzahl) >= Null)
        {
            return false;
        }

        // Ohne Menge wird nur gemeldet, wenn die Zeile einen Einzelpreis traegt.
        var netto = BribeRio.SharedModels.Calculation.InvoiceLineMapper.FromProdukt(zeile, "Produkt", false);
        // Either a net or a gross unit price of at least 0.0001 is enough, so a line with only a
        // gross price is still reported.
        return Math.Abs(netto.EinzelpreisNetto) >= Null
            || Math.Abs(netto.EinzelpreisBrutto) >= Null;
    }

    /// <summary>
    /// Null input gives an empty list, never null.
    /// </summary>
    public static List<Produkt> Alle(IEnumerable<Produkt>? zeilen)
        => zeilen?.Where(Ist).ToList() ?? [];

    /// <summary>
    /// Gibt an, fuer welche Dokumentarten die Pruefung gilt.
    /// </summary>
    public static bool GiltFuer(BribeRio.SharedModels.Enums.DokumentArt art) => art switch
    {
        BribeRio.SharedModels.Enums.DokumentArt.Angebot => true,
        BribeRio.SharedModels.Enums.DokumentArt.Auftrag => true,
        BribeRio.SharedModels.Enums.DokumentArt.Auftragsbestaetigung => true,
        BribeRio.SharedModels.Enums.DokumentArt.Rechnung => true,
        BribeRio.SharedModels.Enums.DokumentArt.Gutschrift => true,
        BribeRio.SharedModels.Enums.DokumentArt.Bestellung => true,
        BribeRio.SharedModels.Enums.DokumentArt.ProformaRechnung => true,
        BribeRio.SharedModels.Enums.DokumentArt.Abschlagsrechnung => true,
        BribeRio.SharedModels.Enums.DokumentArt.Schlussrechnung => true,
        BribeRio.SharedModels.Enums.DokumentArt.Handelsrechnung => true,
        BribeRio.SharedModels.Enums.DokumentArt.WiederkehrendeRechnung => true,
        _ => false
    };
}
