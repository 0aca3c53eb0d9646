using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Ein Pickup-Auftrag beim Carrier, gespeichert in der Tabelle
/// <c>pickup_auftraege</c>.
/// </summary>
[Table("pickup_auftraege")]
public class PickupAuftrag : VersandBaseModel
{
    /// <summary>
    /// The key is not sent on insert, so the database assigns the id.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("carrier_id")]
    public int CarrierId { get; set; }

    [Column("shipment_id")]
    public int? ShipmentId { get; set; }  // verknüpfter Versandauftrag

    /// <summary>
    /// Pickup-Referenz des Carriers; leer als Vorgabe.
    /// </summary>
    [Column("pickup_referenz")]
    public string PickupReferenz { get; set; } = "";

    /// <summary>Abholort — Name.</summary>
    [Column("abholort_name")]
    public string? AbholortName { get; set; }

    [Column("abholort_str")]
    public string? AbholortStr { get; set; }

    [Column("abholort_plz")]
    public string? AbholortPlz { get; set; }

    [Column("abholort_ort")]
    public string? AbholortOrt { get; set; }

    [Column("abholdatum")]
    public DateTime Abholdatum { get; set; }

    /// <summary>
    /// Gesamtgewicht der Sendung in <b>Gramm</b>.
    /// </summary>
    [Column("gesamtgewicht_g")]
    public int? GesamtgewichtG { get; set; }

    [Column("kommentar")]
    public string? Kommentar { get; set; }

    [Column("ansprechpartner")]
    public string? Ansprechpartner { get; set; }

    [Column("telefon")]
    public string? Telefon { get; set; }

    [Column("email")]
    public string? Email { get; set; }

    /// <summary>
    /// Anzahl Pakete (Default 1).
    /// </summary>
    [Column("anzahl_pakete")]
    public int AnzahlPakete { get; set; } = 1;

    /// <summary>
    /// Auftragszustand; die Normalisierung steht in <see cref="PickupStatusRegel"/>.
    /// </summary>
    [Column("status")]
    public string Status { get; set; } = "Accepted";

    /// <summary>
    /// ErstelltAmLokal treats every Kind other than Local, including Unspecified as read from the
    /// database, as UTC before converting.
    /// </summary>
    [Column("erstellt_am")]
    public DateTime ErstelltAm { get; set; }          // Erfassungszeitpunkt (UTC)

    /// <summary>Erstellzeitpunkt in Ortszeit.</summary>
    [JsonIgnore]
    public DateTime ErstelltAmLokal =>
        ErstelltAm.Kind != DateTimeKind.Local
            ? DateTime.SpecifyKind(ErstelltAm, DateTimeKind.Utc).ToLocalTime()
            : ErstelltAm;

    [Column("geaendert_am")]
    public DateTime? GeaendertAm { get; set; }
}

/// <summary>
/// Der fixe Pickup-Statussatz. Englische und abweichende Schreibweisen werden auf
/// diese Zustände abgebildet.
/// </summary>
public static class PickupStatusRegel
{
    /// <summary>Auftrag angenommen.</summary>
    public const string Angenommen = "ANGENOMMEN";

    /// <summary>Auftrag liegt in der Prüfung.</summary>
    public const string InPruefung = "IN_PRUEFUNG";

    /// <summary>Auftrag freigegeben.</summary>
    public const string Freigabe = "FREIGABE";

    /// <summary>Auftrag nur teilweise bestätigt.</summary>
    public const string Teilbestaetigt = "TEILBESTAETIGT";

    /// <summary>Abholung läuft.</summary>
    public const string InDurchfuehrung = "IN_DURCHFUEHRUNG";

    /// <summary>Abholung erledigt.</summary>
    public const string Abgeholt = "ABGEHOLT";

    /// <summary>Abholung zu Teilen erledigt.</summary>
    public const string Teilabholung = "TEILABHOLUNG";

    /// <summary>Nicht abgeholt.</summary>
    public const string NichtAbgeholt = "NICHT_ABGEHOLT";

    /// <summary>Auftrag abgelehnt.</summary>
    public const string Abgelehnt = "ABGELEHNT";

    /// <summary>Auftrag storniert.</summary>
    public const string Storniert = "STORNIERT";

    /// <summary>
    /// Der gespeicherte Zustand in der fixen Form. Englische Bezeichnungen
    /// ("Accepted", "Canceled", <c>IN_REVIEW</c> …) und Schreibweisen mit Umlaut
    /// ergeben denselben Zustand; unbekannte Zustände bleiben als Text erhalten.
    /// </summary>
    public static string Normalisiere(string zustand)
    {
        // Empty or whitespace input gives "", not null. IstAbgeschlossen and IstStornierbar then
        // see an unknown state, so such an order counts as cancellable.
        if (string.IsNullOrWhiteSpace(zustand)) return "";
        // "in review", "In-Review" and "IN_REVIEW" all become the same key. ToUpperInvariant turns
        // ü and ä into Ü and Ä, which the umlaut cases below expect.
        var key = zustand.Trim()
            .ToUpperInvariant().Replace('-', '_').Replace(' ', '_');
        // Unknown values come back as the normalized key, not the original text: "foo bar" becomes
        // "FOO_BAR". The model's default "Accepted" maps to ANGENOMMEN.
        return key switch
        {
            "ANGENOMMEN" or "ACCEPTED" or "CONFIRMED"   => Angenommen,
            "IN_PRÜFUNG" or "IN_REVIEW" or "UNDER_REVIEW" or "IN_PRUEFUNG" => InPruefung,
            "FREIGABE" or "RELEASED" or "APPROVED"       => Freigabe,
            "TEILBESTÄTIGT" or "TEILBESTAETIGT" or "PARTIALLY_CONFIRMED" => Teilbestaetigt,
            "IN_DURCHFÜHRUNG" or "IN_DURCHFUEHRUNG" or "IN_IMPLEMENTATION" or "IN_PROGRESS" => InDurchfuehrung,
            "ABGEHOLT" or "PICKED_UP"                    => Abgeholt,
            "TEILABHOLUNG" or "PARTIAL_PICKUP" or "PARTIALLY_PICKED_UP" => Teilabholung,
            "NICHT_ABGEHOLT" or "NOT_PICKED_UP"          => NichtAbgeholt,
            "ABGELEHNT" or "REJECTED"                    => Abgelehnt,
            "STORNIERT" or "CANCELED" or "CANCELLED"     => Storniert,
            _ => key,
        };
    }

    /// <summary>Ob der Auftrag in einem Endzustand ist.</summary>
    public static bool IstAbgeschlossen(string zustand)
    {
        var k = Normalisiere(zustand);
        // Partial pickup and not picked up are final states just like picked up, so none of them
        // can be cancelled.
        return k is Abgeholt or Teilabholung or NichtAbgeholt or Abgelehnt or Storniert;
    }

    /// <summary>Ob der Auftrag noch storniert werden darf: nicht abgeschlossen und
    /// nicht in Durchführung.</summary>
    public static bool IstStornierbar(string zustand)
        => !IstAbgeschlossen(zustand) && Normalisiere(zustand) != InDurchfuehrung;

    /// <summary>
    /// Der Zustand eines neuen Auftrags: bei der Abholart "EMA" in Prüfung,
    /// sonst angenommen.
    /// </summary>
    public static string NachBestellung(string abholArt)
        => string.Equals(abholArt?.Trim(), "EMA", StringComparison.OrdinalIgnoreCase)
            ? InPruefung
            : Angenommen;
}
