using System.Collections.Generic;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Eingabeparameter für das Erstellen eines Retouren-Labels bei einem
/// Carrier-Connector.
///
/// RetourAbsender = der Retouren-Absender, NICHT der realanlegentliche
/// Kunde — der steht in <see cref="Kunde"/> (Einlieferschein zeigt
/// realanlegentlichen Kunden, rein netto). Hin geht ans realanlegentliche
/// Office-Lager, rück kommt an die Retoure-Annahmestelle.
/// </summary>
public class RetourLabelRequest
{
    /// <summary>Interne Referenz (Shipment-Nr., Kundenauftrag) fürs Label-Feld</summary>
    public string ReferenzNr { get; set; }

    /// <summary>
    /// RetourAbsender, Kunde and CarrierKonfig start as new objects rather than null, so callers
    /// can set their fields directly.
    /// </summary>
    public AbsenderProfil RetourAbsender { get; set; } = new();

    /// <summary>
    /// Empfänger = realanlegentlicher Kunde, auf den die Lieferung ging
    /// </summary>
    public ShipmentEmpfaenger Kunde { get; set; } = new();

    public string ServiceCode { get; set; } = "";

    /// <summary>
    /// Without a given weight the request uses 0.5 kg; the currency defaults to "EUR". ReferenzNr
    /// has no default and can be null.
    /// </summary>
    public decimal GewichtKg { get; set; } = 0.5m;

    public Carrier CarrierKonfig { get; set; } = new();

    public List<ZollPositionInfo> ZollPositionen { get; set; } = new();

    public string Waehrung { get; set; } = "EUR";
}
