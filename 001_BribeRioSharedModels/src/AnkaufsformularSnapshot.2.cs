/*
 * Plain data classes hold the complete state of one purchase form: header data, seller and buyer
 * fields, article rows, the price as text, payment choices, and two lists of label and text pairs.
 * Every string starts empty and every list starts as a new empty list, so a new instance has no
 * null in those members. Nested objects are reached only through the lists, so a whole form can be
 * built or read as one object graph.
 */
namespace BribeRio.SharedModels;

public class AnkaufsformularSnapshot
{
    public string AnkaufsformularNr { get; set; } = "";
    /// <summary>
    /// DateTime.Now is read in local time when each instance is constructed, so every new snapshot
    /// carries its creation time until this is overwritten.
    /// </summary>
    public DateTime AnkaufsformularDatum { get; set; } = DateTime.Now;
    public bool IstGewerblich { get; set; }
    public string AkzentFarbe { get; set; } = "#EC6608";

    public string VerkNameVorname { get; set; } = "";
    public string VerkStrasse { get; set; } = "";
    public string VerkPlzOrt { get; set; } = "";
    public string VerkLand { get; set; } = "";
    public string VerkTelefon { get; set; } = "";
    public string VerkEmail { get; set; } = "";
    public string VerkFirma { get; set; } = "";
    public string VerkUstId { get; set; } = "";

    public string KaeuferFirma { get; set; } = "";
    public string KaeuferStrasse { get; set; } = "";
    public string KaeuferPlzOrt { get; set; } = "";
    public string KaeuferLand { get; set; } = "";
    public string KaeuferTelefon { get; set; } = "";
    public string KaeuferEmail { get; set; } = "";
    public string KaeuferUstId { get; set; } = "";

    public List<AnkaufArtikelSnapshot> Artikel { get; set; } = new();

    /// <summary>
    /// The price is kept only as two strings, figures and words, and nothing here keeps them
    /// consistent with each other.
    /// </summary>
    public string PreisZahlen { get; set; } = "";
    public string PreisWorte { get; set; } = "";

    public bool KaufpreisVonHand { get; set; }
    /// <summary>
    /// The payment flags are independent, so both or neither may be true; this class does not
    /// enforce a choice.
    /// </summary>
    public bool ZahlungUeberweisung { get; set; }
    public bool ZahlungPaypal { get; set; }
    public string Kontoinhaber { get; set; } = "";
    public string Iban { get; set; } = "";
    public string PaypalAdresse { get; set; } = "";
    public bool MitKaeuferUnterschrift { get; set; }

    public List<AnkaufTextSnapshot> PunktFuenf { get; set; } = new();
    public List<AnkaufTextSnapshot> PunktSechs { get; set; } = new();

    public string KaeuferOrtDatum { get; set; } = "";
    public string KaeuferNameDruck { get; set; } = "";

    /// <summary>
    /// Starts at 1 for every new instance; the class itself never reads or changes it.
    /// </summary>
    public int SnapshotVersion { get; set; } = 1;
}

public class AnkaufArtikelSnapshot
{
    public string Hersteller { get; set; } = "";
    public string Bezeichnung { get; set; } = "";
    /// <summary>
    /// Held as a string, so a count is not checked to be numeric.
    /// </summary>
    public string Stueckzahl { get; set; } = "";
    public string Zustand { get; set; } = "";
    public string Seriennummer { get; set; } = "";
}

public class AnkaufTextSnapshot
{
    public string Label { get; set; } = "";
    public string Text { get; set; } = "";
}
