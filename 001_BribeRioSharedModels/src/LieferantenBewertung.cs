/*
 * Maps one supplier rating row in LieferantenBewertungen, optionally tied to an order, with four
 * sub-scores and a derived overall score. Each sub-score setter calls RecalcScore, which rewrites
 * GesamtScore from the current sub-scores. The overall value therefore follows whichever ratings
 * were set last, including during loading. GesamtScore keeps its own column and setter, so a value
 * assigned directly lasts only until the next sub-score change.
 */
using Supabase.Postgrest.Attributes;
using System;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
    [Supabase.Postgrest.Attributes.Table("LieferantenBewertungen")]
    public class LieferantenBewertung : Supabase.Postgrest.Models.BaseModel,
        INotifyPropertyChanged
    {
        private int _id;
        private int _firmaId;
        private int _lieferantId;
        /// <summary>
        /// Null or a non-positive id means the rating is not tied to an order, as IstZuBestellung
        /// reports.
        /// </summary>
        private int? _bestellungId;
        private string _bestellNr = "";
        private int _bewertungLieferzeit;     // 1–5
        private int _bewertungQualitaet;      // 1–5
        private int _bewertungPreis;          // 1–5
        private int _bewertungKommunikation;  // 1–5
        private decimal _gesamtScore;     // Durchschnitt
        private string _notiz = "";
        private DateTime _letzteBewertungAm;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// This method is public, so code outside the class can raise change notifications for any
        /// property name.
        /// </summary>
        public void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        [PrimaryKey("Id", false)]
        public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

        [Column("firma_id")]
        public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

        [Column("LieferantId")]
        public int LieferantId { get => _lieferantId; set { _lieferantId = value; OnPropertyChanged(nameof(LieferantId)); } }

        [Column("BestellungId")]
        public int? BestellungId
        {
            get => _bestellungId;
            // This also raises IstZuBestellung, because that flag is derived from this id.
            set { _bestellungId = value; OnPropertyChanged(nameof(BestellungId)); OnPropertyChanged(nameof(IstZuBestellung)); }
        }

        [Column("BestellNr")]
        public string BestellNr
        {
            get => _bestellNr;
            set { _bestellNr = value; OnPropertyChanged(nameof(BestellNr)); }
        }

        [Newtonsoft.Json.JsonIgnore]
        public bool IstZuBestellung => (_bestellungId ?? 0) > 0;

        [Column("BewertungLieferzeit")]
        public int BewertungLieferzeit
        {
            get => _bewertungLieferzeit;
            // Nothing clamps the value to 1–5; RecalcScore treats 0 or below as not rated.
            set { _bewertungLieferzeit = value; OnPropertyChanged(nameof(BewertungLieferzeit)); RecalcScore(); }
        }

        [Column("BewertungQualitaet")]
        public int BewertungQualitaet
        {
            get => _bewertungQualitaet;
            set { _bewertungQualitaet = value; OnPropertyChanged(nameof(BewertungQualitaet)); RecalcScore(); }
        }

        [Column("BewertungPreis")]
        public int BewertungPreis
        {
            get => _bewertungPreis;
            set { _bewertungPreis = value; OnPropertyChanged(nameof(BewertungPreis)); RecalcScore(); }
        }

        [Column("BewertungKommunikation")]
        public int BewertungKommunikation
        {
            get => _bewertungKommunikation;
            set { _bewertungKommunikation = value; OnPropertyChanged(nameof(BewertungKommunikation)); RecalcScore(); }
        }

        [Column("GesamtScore")]
        public decimal GesamtScore
        {
            get => _gesamtScore;
            set { _gesamtScore = value; OnPropertyChanged(nameof(GesamtScore)); }
        }

        [Column("LetzteBewertungAm")]
        public DateTime LetzteBewertungAm
        {
            get => _letzteBewertungAm;
            set { _letzteBewertungAm = value; OnPropertyChanged(nameof(LetzteBewertungAm)); }
        }

        [Column("Notiz")]
        public string Notiz
        {
            get => _notiz;
            set { _notiz = value; OnPropertyChanged(nameof(Notiz)); }
        }

        /// <summary>
        /// Averages only the sub-scores above zero and rounds to one decimal using Math.Round's
        /// default banker's rounding. Example: ratings 4, 5, 0, 3 give 12 / 3 = 4.0, and 4, 5, 3, 3
        /// give 15 / 4 = 3.75, which rounds to 3.8. With no rating above zero the score is 0.
        /// </summary>
        private void RecalcScore()
        {
            int zahl = 0, summe = 0;
            if (BewertungLieferzeit > 0) { summe += BewertungLieferzeit; zahl++; }
            if (BewertungQualitaet > 0) { summe += BewertungQualitaet; zahl++; }
            if (BewertungPreis > 0) { summe += BewertungPreis; zahl++; }
            if (BewertungKommunikation > 0) { summe += BewertungKommunikation; zahl++; }
            // The assignment goes through the property, so the GesamtScore change notification
            // fires as well.
            GesamtScore = zahl > 0 ? Math.Round((decimal)summe / zahl, 1) : 0;
        }
    }
}
