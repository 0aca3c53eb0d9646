/*
 * Holds one stock row's product and location keys together with article data, location
 * descriptors, quantities and the last booking date. String fields start as empty strings, so a
 * new instance holds no null text, and the available amount is the one value it computes itself.
 */
namespace BribeRio.SharedModels.Lager;

/// <summary>
/// Read-Model (nicht persistiert): kombinierte Sicht auf einen Lagerbestand mit seinem
/// Artikel- und Lagerort-Detail.
/// </summary>
public class ArtikelLagerortInfo
{
    public int ProduktId { get; set; }
    public int LagerortId { get; set; }

    public string ArtikelNr { get; set; } = "";
    public string Bezeichnung { get; set; } = "";
    public string Hersteller { get; set; } = "";
    public string HerstellerNummer { get; set; } = "";

    public string LagerortName { get; set; } = "";
    public string LagerortKurzcode { get; set; } = "";
    public string LagerortTechnischeId { get; set; } = "";
    public BribeRio.SharedModels.Enums.LagerArt LagerArt { get; set; }
    public BribeRio.SharedModels.Enums.LagerStrukturTyp StrukturTyp { get; set; }

    public BribeRio.SharedModels.Enums.LagerplatzStatus LagerplatzStatus { get; set; }

    public int Menge { get; set; }
    public int ReserviertMenge { get; set; }
    /// <summary>
    /// Recomputed on every read and never stored. If reservations exceed the quantity the result
    /// goes negative, for example 5 - 7 = -2.
    /// </summary>
    public int Verfuegbar => Menge - ReserviertMenge;

    public DateTime LetztesBuchungsdatum { get; set; }
}
