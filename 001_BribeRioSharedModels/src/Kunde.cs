/*
 * Maps a row of the Kunden table to a customer record per firma and user. The record holds names,
 * contact and invoice email addresses, a main and a delivery address, tax identifiers, free text
 * fields, a group, a payment method, and blocking and dunning-stop flags. Dates are kept as
 * strings, not DateTime, so nothing here parses or validates them. Clone returns a shallow copy
 * whose properties can be edited without changing the original.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("Kunden")]
    public class Kunde : BaseModel
    {
        /// <summary>
        /// The property is ID while the column is id; false keeps the key out of inserts so the
        /// database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int ID { get; set; }

        /// <summary>
        /// Aenderungsdatum and Erstelldatum are plain strings; their format is whatever text is
        /// stored, and an unset value reads as "".
        /// </summary>
        [Column("Aenderungsdatum")]
        public string Aenderungsdatum { get; set; } = string.Empty;

        [Column("Anrede")]
        public string Anrede { get; set; } = string.Empty;

        /// <summary>
        /// Nullable strings like this one can come back as null, unlike the strings defaulted to
        /// empty, so readers must handle both null and "".
        /// </summary>
        [Column("Ansprechpartner")]
        public string? Ansprechpartner { get; set; }

        [Column("Bundesland")]
        public string Bundesland { get; set; } = string.Empty;

        [Column("Email")]
        public string? Email { get; set; }

        /// <summary>
        /// EmailERechnung, EmailRechnung, EmailZusatz and ERechnungEmail are four separate columns;
        /// nothing here copies one into another.
        /// </summary>
        [Column("EmailERechnung")]
        public string EmailERechnung { get; set; } = string.Empty;

        [Column("EmailRechnung")]
        public string EmailRechnung { get; set; } = string.Empty;

        [Column("EmailZusatz")]
        public string EmailZusatz { get; set; } = string.Empty;

        [Column("ERechnungEmail")]
        public string ERechnungEmail { get; set; } = string.Empty;

        [Column("Erstelldatum")]
        public string Erstelldatum { get; set; } = string.Empty;

        /// <summary>
        /// FirmaID maps to firma_id and User_Id to user_id; the property names differ from the
        /// column names, and only the Column text must match the table.
        /// </summary>
        [Column("firma_id")]
        public int FirmaID { get; set; }

        [Column("FirmaNameZusatz")]
        public string? FirmaNameZusatz { get; set; }

        [Column("FreierText1")]
        public string FreierText1 { get; set; } = string.Empty;

        [Column("FreierText2")]
        public string FreierText2 { get; set; } = string.Empty;

        [Column("FreierText3")]
        public string FreierText3 { get; set; } = string.Empty;

        [Column("FreierText4")]
        public string FreierText4 { get; set; } = string.Empty;

        /// <summary>
        /// Nullable bool: null is a third state, so a test such as Gesperrt == true treats null
        /// like false; the same holds for Mahnstopp.
        /// </summary>
        [Column("Gesperrt")]
        public bool? Gesperrt { get; set; }

        [Column("InterneNr")]
        public string InterneNr { get; set; } = string.Empty;

        [Column("Internet")]
        public string Internet { get; set; } = string.Empty;

        [Column("Kundengruppe")]
        public string Kundengruppe { get; set; } = string.Empty;

        [Column("KundenNr")]
        public string? KundenNr { get; set; }

        [Column("Land")]
        public string Land { get; set; } = string.Empty;

        [Column("LieferadresseLand")]
        public string? LieferadresseLand { get; set; }

        [Column("LieferadresseOrt")]
        public string? LieferadresseOrt { get; set; }

        [Column("LieferadressePLZ")]
        public string? LieferadressePLZ { get; set; }

        [Column("LieferadresseStrasse")]
        public string? LieferadresseStrasse { get; set; }

        /// <summary>
        /// The delivery address carries its own tax id, separate from UstIdNr and UmsatzsteuerID of
        /// the main record.
        /// </summary>
        [Column("LieferadresseUstIdNr")]
        public string? LieferadresseUstIdNr { get; set; }

        [Column("LieferadresseZusatz")]
        public string? LieferadresseZusatz { get; set; }

        [Column("LieferName")]
        public string? LieferName { get; set; }

        [Column("Mahnstopp")]
        public bool? Mahnstopp { get; set; }

        [Column("MahnstoppBemerkung")]
        public string MahnstoppBemerkung { get; set; } = string.Empty;

        [Column("Nachname")]
        public string? Nachname { get; set; }

        [Column("Ort")]
        public string? Ort { get; set; }

        [Column("PLZ")]
        public string? PLZ { get; set; }

        [Column("Steuernummer")]
        public string Steuernummer { get; set; } = string.Empty;

        [Column("Strasse")]
        public string? Strasse { get; set; }

        [Column("Tags")]
        public string Tags { get; set; } = string.Empty;

        /// <summary>
        /// Column names spelled Telefonnumer must stay as the table has them for the mapping to
        /// work.
        /// </summary>
        [Column("Telefonnumer1")]
        public string Telefonnumer1 { get; set; } = string.Empty;

        [Column("Telefonnumer2")]
        public string Telefonnumer2 { get; set; } = string.Empty;

        [Column("UmsatzsteuerID")]
        public string UmsatzsteuerID { get; set; } = string.Empty;

        [Column("user_id")]
        public Guid User_Id { get; set; }

        [Column("Username")]
        public string Username { get; set; } = string.Empty;

        [Column("UstIdNr")]
        public string UstIdNr { get; set; } = string.Empty;

        [Column("Vorname")]
        public string? Vorname { get; set; }

        [Column("Zahlungsart")]
        public string Zahlungsart { get; set; } = string.Empty;

        /// <summary>
        /// MemberwiseClone copies every field shallowly, including fields declared in BaseModel.
        /// All properties here are strings or value types, so setting a property on the copy leaves
        /// the original unchanged.
        /// </summary>
        public Kunde Clone() => (Kunde)MemberwiseClone();
    }
}
