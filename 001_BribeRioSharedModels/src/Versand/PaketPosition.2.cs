using Supabase.Postgrest.Attributes;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Zuordnung: welche Einheiten einer Lieferungsposition in welchem Paket
/// stecken.
/// 
/// Gespeichert wird in der Tabelle `paket_positionen`.
/// </summary>
[Table("paket_positionen")]
public class PaketPosition : VersandBaseModel
{
    private int _id;
    [PrimaryKey("id", false)]
    public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

    /// <summary>Paket, in dem die Einheiten stecken.</summary>
    private int _paketId;
    [Column("paket_id")]
    public int PaketId { get => _paketId; set { _paketId = value; OnPropertyChanged(nameof(PaketId)); } }

    /// <summary>Lieferungsposition, aus der die Einheiten stammen.</summary>
    private int _shipmentPositionId;
    [Column("shipment_position_id")]
    public int ShipmentPositionId { get => _shipmentPositionId; set { _shipmentPositionId = value; OnPropertyChanged(nameof(ShipmentPositionId)); } }

    /// <summary>Grundeinheiten aus dieser Position im Paket.</summary>
    private int _menge;
    [Column("menge")]
    public int Menge { get => _menge; set { _menge = value; OnPropertyChanged(nameof(Menge)); } }
}
