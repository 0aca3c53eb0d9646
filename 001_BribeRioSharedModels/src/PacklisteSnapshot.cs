/*
 * Plain data holders for a packing list captured as a snapshot. PacklisteSnapshot carries the
 * reference document, sender and recipient addresses, numbers, weights, packaging, the IDs of the
 * source documents and the list of PacklistePositionSnapshot lines. The types contain no logic;
 * string properties start as empty strings rather than null, so formatting code needs no null
 * checks.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels;

public class PacklistePositionSnapshot
{
    public int Pos { get; set; }
    public int? ProduktID { get; set; }
    public string ArtikelNr { get; set; } = "";
    public string Typ { get; set; } = "";
    public string Bezeichnung { get; set; } = "";
    public string Seriennummer { get; set; } = "";
    public string Masse { get; set; } = "";
    public double NettoGewichtKg { get; set; }
    public string Zolltarifnummer { get; set; } = "";
    /// <summary>
    /// The piece count defaults to 1 per line and is kept apart from the nullable Menge copied from
    /// the document.
    /// </summary>
    public int Stueck { get; set; } = 1;
    public string Ursprungsland { get; set; } = "";

    /// <summary>Menge aus dem Beleg.</summary>
    public decimal? Menge { get; set; }
    public string? Einheit { get; set; }
    public string? Zustand { get; set; }
    public string? Beschreibung { get; set; }
    public bool? MasseVonHand { get; set; }
    public double? LaengeCm { get; set; }
    public double? BreiteCm { get; set; }
    public double? HoeheCm { get; set; }
}

public class PacklisteSnapshot
{
    /// <summary>
    /// Unlike the source IDs at the end, which are int, this reference ID is a long.
    /// </summary>
    public long ReferenzDokumentId { get; set; }
    public string ReferenzDokumentTyp { get; set; } = "";
    public string ReferenzDokumentNr { get; set; } = "";
    public string AbsenderFirma { get; set; } = "";
    public string AbsenderAdresse { get; set; } = "";
    public string AbsenderPlz { get; set; } = "";
    public string AbsenderOrt { get; set; } = "";
    public string AbsenderLand { get; set; } = "";
    public string AbsenderUstId { get; set; } = "";
    public string EmpfaengerFirma { get; set; } = "";
    public string EmpfaengerZusatz { get; set; } = "";
    public string EmpfaengerAdresse { get; set; } = "";
    public string EmpfaengerPlz { get; set; } = "";
    public string EmpfaengerOrt { get; set; } = "";
    public string EmpfaengerLand { get; set; } = "";
    public string EmpfaengerUstId { get; set; } = "";
    public string PacklisteNr { get; set; } = "";
    /// <summary>
    /// Defaults to the local time at construction, including the time of day, not just the date.
    /// </summary>
    public System.DateTime PacklisteDatum { get; set; } = System.DateTime.Now;
    public string RechnungsNr { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public double BruttoGewichtKg { get; set; }
    public double NettoGewichtGesamtKg { get; set; }
    public string Verpackungsart { get; set; } = "";
    public string VerpackungMasse { get; set; } = "";
    /// <summary>
    /// A new snapshot assumes one package and shows the stamp area unless a caller sets otherwise.
    /// </summary>
    public int AnzahlKollis { get; set; } = 1;
    public bool StempelBereichAktiv { get; set; } = true;
    public List<PacklistePositionSnapshot> Positionen { get; set; } = new();
    public string Hinweistext { get; set; } = "";
    /// <summary>
    /// Starts at 1 for every new snapshot; nothing in these types ever changes it.
    /// </summary>
    public int SnapshotVersion { get; set; } = 1;

    /// <summary>IDs der Quellbelege.</summary>
    public int RechnungId { get; set; }
    public int LieferscheinId { get; set; }
    public int HandelsrechnungId { get; set; }
    public int VersandShipmentId { get; set; }
}
