/*
 * Postgrest model for the eingangbuch_EntryLines table. Each line holds amounts, quantity, unit,
 * position and review flags and is tied to its parent by EingangbuchId. Every setter goes through
 * SetProperty, which skips values equal to the current one, notifies otherwise and reports whether
 * it changed anything. Netto, UstProzent, Ust and Brutto are stored independently, and nothing in
 * this class recalculates one from another. Clone and DeepCopy produce copies in different ways.
 */
using BribeRio.SharedModels.Attributes;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
    [Table("eingangbuch_EntryLines")]
    public class BelegEntryLine : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Equals(object, object) uses value equality after boxing, so for decimals the scale is
        /// ignored. For example, with the field at 1.0m, assigning 1.00m returns false and the
        /// field keeps 1.0m. A null compared with null counts as equal, but null compared with ""
        /// does not.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propName = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
            return true;
        }

        /// <summary>
        /// MemberwiseClone copies every field, including Id and the PropertyChanged delegate. The
        /// clone therefore keeps the same row key and notifies the original's subscribers.
        /// </summary>
        public BelegEntryLine Clone() => (BelegEntryLine)this.MemberwiseClone();

        /// <summary>
        /// Builds a new line from the listed properties and leaves Id at 0, so the copy is inserted
        /// as a new row under the database-assigned key. Strings are copied by reference, and the
        /// event has no subscribers. RabattProzent is copied even though it is not serialized.
        /// </summary>
        public BelegEntryLine DeepCopy() => new BelegEntryLine
        {
            FirmaId = this.FirmaId,
            UserId = this.UserId,
            EingangbuchId = this.EingangbuchId,
            Typ = this.Typ,
            Kategorie = this.Kategorie,
            Netto = this.Netto,
            UstProzent = this.UstProzent,
            Ust = this.Ust,
            Brutto = this.Brutto,
            Artikelnr = this.Artikelnr,
            Beschreibung = this.Beschreibung,
            menge = this.menge,
            Einheit = this.Einheit,
            Position = this.Position,
            RabattProzent = this.RabattProzent,
            IstUberpruft = this.IstUberpruft,
            Kostenstelle = this.Kostenstelle,
            Projekt = this.Projekt,
            // Explizite USt-Festlegung mit kopieren: sonst gingen Steuersatz und
            // Steuerbetrag (Brutto) 1:1-USt-Rechnungen beim Duplizieren verloren.
            UstManuell = this.UstManuell,
        };

        [Column("Kostenstelle")]
        [SkipSqlSchemaMigration]
        public string Kostenstelle
        {
            get => _kostenstelle;
            set => SetProperty(ref _kostenstelle, value);
        }

        [Column("Projekt")]
        [SkipSqlSchemaMigration]
        public string Projekt
        {
            get => _projekt;
            set => SetProperty(ref _projekt, value);
        }

        private string _kostenstelle;
        private string _projekt;
        private int _id;
        private int _firmaId;
        private Guid _userId;
        private int _eingangbuchId;
        private string _typ;
        private string _kategorie;
        private decimal _netto;
        private decimal _ustProzent;
        private decimal _ust;
        private decimal _brutto;
        private string _artikelnr;
        private string _beschreibung;

        [PrimaryKey("id", false)]
        public int Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        [Column("firma_id")]
        public int FirmaId
        {
            get => _firmaId;
            set => SetProperty(ref _firmaId, value);
        }

        [Column("userId")]
        public Guid UserId
        {
            get => _userId;
            set => SetProperty(ref _userId, value);
        }

        [Column("eingangbuch_id")]
        public int EingangbuchId
        {
            get => _eingangbuchId;
            set => SetProperty(ref _eingangbuchId, value);
        }

        [Column("typ")]
        public string Typ
        {
            get => _typ;
            set => SetProperty(ref _typ, value);
        }

        [Column("kategorie")]
        public string Kategorie
        {
            get => _kategorie;
            set => SetProperty(ref _kategorie, value);
        }

        [Column("netto")]
        public decimal Netto
        {
            get => _netto;
            set => SetProperty(ref _netto, value);
        }

        [Column("ust_prozent")]
        public decimal UstProzent
        {
            get => _ustProzent;
            set => SetProperty(ref _ustProzent, value);
        }

        [Column("ust")]
        public decimal Ust
        {
            get => _ust;
            set => SetProperty(ref _ust, value);
        }

        [Column("brutto")]
        public decimal Brutto
        {
            get => _brutto;
            set => SetProperty(ref _brutto, value);
        }

        [Column("artikelnr")]
        public string Artikelnr
        {
            get => _artikelnr;
            set => SetProperty(ref _artikelnr, value);
        }

        [Column("beschreibung")]
        public string Beschreibung
        {
            get => _beschreibung;
            set => SetProperty(ref _beschreibung, value);
        }

        /// <summary>
        /// The field named Menge backs the lowercase property menge, which is the member that
        /// DeepCopy and the column mapping use.
        /// </summary>
        private decimal Menge;

        [Column("menge")]
        [SqlDecimal(18, 3)]
        public decimal menge
        {
            get => Menge;
            set => SetProperty(ref Menge, value);
        }

        private string einheit;

        [Column("einheit")]
        public string Einheit
        {
            get => einheit;
            set => SetProperty(ref einheit, value);
        }

        private int position;

        [Column("position")]
        public int Position
        {
            get => position;
            set => SetProperty(ref position, value);
        }

        private decimal rabattProzent;

        /// <summary>
        /// This has no Column attribute and is JsonIgnore, so the discount lives only in memory and
        /// is not sent to eingangbuch_EntryLines.
        /// </summary>
        [JsonIgnore]
        public decimal RabattProzent
        {
            get => rabattProzent;
            set => SetProperty(ref rabattProzent, value);
        }

        private bool istUberpruft;

        [Column("istUberpruft")]
        public bool IstUberpruft
        {
            get => istUberpruft;
            set => SetProperty(ref istUberpruft, value);
        }

        private bool ustManuell;

        /// <summary>
        /// This flag marks the tax values as set by hand. DeepCopy carries it over together with
        /// UstProzent and Ust.
        /// </summary>
        [Column("ust_manuell")]
        public bool UstManuell
        {
            get => ustManuell;
            set => SetProperty(ref ustManuell, value);
        }
    }
}
