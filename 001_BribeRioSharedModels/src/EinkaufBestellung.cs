/*
 * Maps one purchase order of table EinkaufBestellungen with supplier, order and delivery dates,
 * totals, payment, invoice, accounting release, credit note, return status and shipment data. Its
 * lines live in Positionen, which is not a column, so it is null after loading until the matching
 * EinkaufBestellPosition rows, found by BestellungId, are assigned to it. Zustellaussicht is
 * likewise kept only in memory and is never stored with the row.
 */
using BribeRio.SharedModels.Versand;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.Collections.ObjectModel;

namespace BribeRio.SharedModels
{
    [Table("EinkaufBestellungen")]
    public class EinkaufBestellung : BaseModel
    {
        /// <summary>
        /// Passing false leaves Id out of inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("BerechnetStatusEnum")]
        public EinkaufBerechnetStatus BerechnetStatusEnum { get; set; }

        [Column("BestaetigtAm")]
        public DateTime? BestaetigtAm { get; set; }

        /// <summary>
        /// Unlike BestaetigtAm, this date is not nullable, so an order without a confirmed date
        /// holds default(DateTime) here; the same holds for GarantieBis, GutschriftAm and
        /// RuecknahmeBis.
        /// </summary>
        [Column("BestaetigterTermin")]
        public DateTime BestaetigterTermin { get; set; }

        [Column("Bestelldatum")]
        public DateTime? Bestelldatum { get; set; }

        [Column("BestellNr")]
        public string? BestellNr { get; set; }

        [Column("Bezahlt")]
        public bool Bezahlt { get; set; }

        [Column("BruttoSumme")]
        public decimal BruttoSumme { get; set; }

        [Column("BuchhaltungFreigabeAmUtc")]
        public DateTime? BuchhaltungFreigabeAmUtc { get; set; }

        /// <summary>
        /// A plain int, so an unset releaser reads as 0, while BuchhaltungFreigabeAmUtc can stay
        /// null.
        /// </summary>
        [Column("BuchhaltungFreigabeVonMitarbeiterId")]
        public int BuchhaltungFreigabeVonMitarbeiterId { get; set; }

        [Column("CarrierCode")]
        public string CarrierCode { get; set; } = string.Empty;

        [Column("ErinnertAm")]
        public DateTime? ErinnertAm { get; set; }

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get; set; }

        [Column("ErstelltVon")]
        public string ErstelltVon { get; set; } = string.Empty;

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("GarantieBis")]
        public DateTime GarantieBis { get; set; }

        [Column("GeaendertAm")]
        public DateTime GeaendertAm { get; set; }

        [Column("GeaendertVon")]
        public string GeaendertVon { get; set; } = string.Empty;

        [Column("GesendetAm")]
        public DateTime? GesendetAm { get; set; }

        [Column("GewuenschtesLieferdatum")]
        public DateTime? GewuenschtesLieferdatum { get; set; }

        [Column("GutschriftAm")]
        public DateTime GutschriftAm { get; set; }

        [Column("GutschriftBetrag")]
        public decimal GutschriftBetrag { get; set; }

        [Column("HatBeleg")]
        public bool HatBeleg { get; set; }

        [Column("IstBuchhaltungFreigegeben")]
        public bool IstBuchhaltungFreigegeben { get; set; }

        [Column("LieferantBestellNr")]
        public string LieferantBestellNr { get; set; } = string.Empty;

        [Column("LieferantId")]
        public int LieferantId { get; set; }

        [Column("LieferantName")]
        public string? LieferantName { get; set; }

        [Column("LieferdatumIst")]
        public DateTime? LieferdatumIst { get; set; }

        [Column("NettoSumme")]
        public decimal NettoSumme { get; set; }

        /// <summary>
        /// Time and user name for an order handled without a stock booking; both columns are
        /// nullable and stay null when this did not happen.
        /// </summary>
        [Column("ohne_lagerbuchung_am")]
        public DateTime? OhneLagerbuchungAm { get; set; }

        [Column("ohne_lagerbuchung_von")]
        public string? OhneLagerbuchungVon { get; set; }

        /// <summary>
        /// JsonIgnore keeps the lines out of the serialized row, so saving the order never writes
        /// them.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<EinkaufBestellPosition>? Positionen { get; set; }

        [Column("RechnungAusstehend")]
        public bool RechnungAusstehend { get; set; }

        [Column("RechnungErforderlich")]
        public bool RechnungErforderlich { get; set; }

        [Column("RechnungsNr")]
        public string? RechnungsNr { get; set; }

        [Column("RetoureStatusEnum")]
        public EinkaufRetoureStatus RetoureStatusEnum { get; set; }

        [Column("RuecknahmeBis")]
        public DateTime RuecknahmeBis { get; set; }

        [Column("Sendungsnummer")]
        public string? Sendungsnummer { get; set; }

        /// <summary>
        /// The raw int Status and the typed StatusEnum are separate columns; nothing in this class
        /// keeps them in step, so code that sets one must set the other itself.
        /// </summary>
        [Column("Status")]
        public int Status { get; set; }

        [Column("StatusEnum")]
        public EinkaufBestellStatus StatusEnum { get; set; }

        /// <summary>
        /// Stored row version, kept next to GeaendertAm and GeaendertVon.
        /// </summary>
        [Column("version")]
        public int Version { get; set; }

        [JsonIgnore]
        public Zustellaussicht Zustellaussicht { get; set; }

        [Column("Notiz")]
        public string? Notiz { get; set; }

        [Column("BelegUrl")]
        public string? BelegUrl { get; set; }
    }
}
