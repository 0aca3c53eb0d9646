/*
 * Maps one row of LieferantBankverbindungen, a bank account linked to a supplier through
 * LieferantId, as an observable object. Each setter stores its value and then raises
 * PropertyChanged without checking whether the value changed. IbanFormatted computes a display
 * form of IBAN on each read and is kept out of JSON.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.ComponentModel;
using System.Linq;

namespace BribeRio.SharedModels
{
    [Table("LieferantBankverbindungen")]
    public class LieferantBankverbindung : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new(name));

        private int _id;
        [PrimaryKey("Id", false)]
        public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

        private int _firmaId;
        [Column("firma_id")]
        public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

        private int _lieferantId;
        [Column("LieferantId")]
        public int LieferantId { get => _lieferantId; set { _lieferantId = value; OnPropertyChanged(nameof(LieferantId)); } }

        private string _kontoinhaber = "";
        [Column("Kontoinhaber")]
        public string Kontoinhaber { get => _kontoinhaber; set { _kontoinhaber = value; OnPropertyChanged(nameof(Kontoinhaber)); } }

        private string _iban = "";
        [Column("IBAN")]
        public string IBAN { get => _iban; set { _iban = value; OnPropertyChanged(nameof(IBAN)); } }

        private string _bic = "";
        [Column("BIC")]
        public string BIC { get => _bic; set { _bic = value; OnPropertyChanged(nameof(BIC)); } }

        private string _bankname = "";
        [Column("Bankname")]
        public string Bankname { get => _bankname; set { _bankname = value; OnPropertyChanged(nameof(Bankname)); } }

        private string _verwendungszweckStandard = "";
        [Column("VerwendungszweckStandard")]
        public string VerwendungszweckStandard { get => _verwendungszweckStandard; set { _verwendungszweckStandard = value; OnPropertyChanged(nameof(VerwendungszweckStandard)); } }

        private bool _istStandard;
        [Column("IstStandard")]
        public bool IstStandard { get => _istStandard; set { _istStandard = value; OnPropertyChanged(nameof(IstStandard)); } }

        /// <summary>
        /// Splits IBAN into blocks of four joined by single spaces; (Length + 3) / 4 rounds the
        /// block count up, and Math.Min shortens the last block. Example: "ABCDEFGHIJ" (10
        /// characters) gives 3 blocks, "ABCD EFGH IJ". Existing spaces are not removed and count as
        /// characters; null or whitespace gives "".
        /// </summary>
        [JsonIgnore]
        public string IbanFormatted =>
            string.IsNullOrWhiteSpace(IBAN) ? ""
            : string.Join(" ", Enumerable.Range(0, (IBAN.Length + 3) / 4)
                .Select(i => IBAN.Substring(i * 4, Math.Min(4, IBAN.Length - i * 4))));
    }
}
