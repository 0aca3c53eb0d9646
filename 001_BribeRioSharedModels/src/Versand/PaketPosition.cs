using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Zugehörigkeit einer versandrelevanten Artikelposition zu einem Paket einer
/// <see cref="Shipment"/>. Eine Position kann auf mehrere Pakete aufgeteilt werden
/// (z. B. 10 von 50 Stk. in Paket 1, der Rest in Paket 2).
///
/// <para>
/// Eine Zeile je (Paket, Position), mit der Stückmenge in diesem Paket.
/// </para>
/// <para>
/// <see cref="ShipmentPositionId"/> zeigt auf <c>shipment_positions.id</c>.
/// </para>
/// </summary>
[Table("paket_positionen")]
public class PaketPosition : VersandBaseModel
{
    /// <summary>
    /// Backing fields let each setter raise OnPropertyChanged after the value is stored.
    /// </summary>
    private int _id;
    private int _paketId;
    private int _shipmentPositionId;
    private int _menge;

    [PrimaryKey("id")]
    public int Id
    {
        get => _id;
        set { _id = value; OnPropertyChanged(); }
    }

    [Column("paket_id")]
    public int PaketId
    {
        get => _paketId;
        set { _paketId = value; OnPropertyChanged(); }
    }

    [Column("shipment_position_id")]
    public int ShipmentPositionId
    {
        get => _shipmentPositionId;
        set { _shipmentPositionId = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Anteil der Position in diesem Paket.
    /// </summary>
    [Column("menge")]
    public int Menge
    {
        // No range is enforced here. PaketInhaltPruefung ignores rows whose Menge is zero or less,
        // and Vorschlag only writes positive ones.
        get => _menge;
        set { _menge = value; OnPropertyChanged(); }
    }
}
