using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Retourenposition: welche Position wird behalten bzw. zurückgegeben
/// Verweis auf retour_shipment per retour_shipment_id,
/// einzelpreis_netto ist Geldsumme, KEIN MwSt-Satz
/// </summary>
[Table("retour_positionen")]
public class RetourPosition : VersandBaseModel
{
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    /// <summary>
    /// Holds the Id of the owning RetourShipment; it stays 0 until assigned.
    /// </summary>
    [Column("retour_shipment_id")]
    public int RetourShipmentId { get; set; }

    /// <summary>
    /// Optional: Verweis in die Produktdatenbank. Null weiterhin
    /// erlaubt — eine Retouren-Position kann ein Freitext-Posten sein.
    /// </summary>
    [Column("produkt_id")]
    public int? ProduktId { get; set; }

    [Column("bezeichnung")]
    public string Bezeichnung { get; set; } = "";

    /// <summary>
    /// Defaults to one unit. EinzelpreisNetto is a per-unit net amount in euros that defaults to 0,
    /// not a tax rate.
    /// </summary>
    [Column("menge")]
    public int Menge { get; set; } = 1;

    /// <summary>Geldsumme: enthaltene Verkaufswaren in Euro (netto), kein Prozentwert</summary>
    [Column("einzelpreis_netto")]
    public decimal EinzelpreisNetto { get; set; } = 0m;
}
