/*
 * Maps one row of LieferantBeschaffungsprofile, linked to a supplier through LieferantId, as an
 * observable object. The analysis state is stored as a plain int column and exposed as the
 * AnalyseStatus enum through a wrapper that writes back through the int setter, so one assignment
 * refreshes the int, the enum and the status text together. LetzteAnalyseText and
 * AnalyseStatusText are computed from the backing fields on each read and excluded from JSON.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.ComponentModel;

/// Funktion: Tabelle „LieferantBeschaffungsprofile“.
/// Enthält den Einkaufshinweis zum Lieferanten
/// sowie analyse-relevante System-Felder (Analysezeit, Quelle, Status).
namespace BribeRio.SharedModels
{
    [Table("LieferantBeschaffungsprofile")]
    public class LieferantBeschaffungsprofil : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Protected, unlike the public variant on the other two models, so only this class and its
        /// subclasses can raise notifications.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // ════════════════════════════════════════
        //  PRIMARY KEY
        // ════════════════════════════════════════

        private int _id;
        /// <summary>
        /// With the PrimaryKey flag set to false, the Postgrest model keeps Id out of insert
        /// payloads; an unsaved profile holds 0.
        /// </summary>
        [PrimaryKey("Id", false)]
        public int Id
        {
            get => _id;
            set { _id = value; OnPropertyChanged(nameof(Id)); }
        }

        // ════════════════════════════════════════
        //  MULTI-TENANT
        // ════════════════════════════════════════

        private int _firmaId;
        [Column("firma_id")]
        public int FirmaId
        {
            get => _firmaId;
            set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); }
        }

        // ════════════════════════════════════════
        //  BEZIEHUNG
        // ════════════════════════════════════════

        private int _lieferantId;
        [Column("LieferantId")]
        public int LieferantId
        {
            get => _lieferantId;
            set { _lieferantId = value; OnPropertyChanged(nameof(LieferantId)); }
        }

        // ════════════════════════════════════════
        //  EINKAUF
        // ════════════════════════════════════════

        private string _einkaufshinweis = "";
        [Column("Einkaufshinweis")]
        public string Einkaufshinweis
        {
            get => _einkaufshinweis;
            set { _einkaufshinweis = value; OnPropertyChanged(nameof(Einkaufshinweis)); }
        }

        // ════════════════════════════════════════
        //  SYSTEM
        // ════════════════════════════════════════

        private DateTime? _letzteAnalyseAm;
        /// <summary>
        /// Null means no analysis has been recorded. The setter also raises LetzteAnalyseText,
        /// which shows the fallback text when the value is null and otherwise formats it as
        /// day.month.year with 24-hour time, using the current culture's time separator for the
        /// colon.
        /// </summary>
        [Column("LetzteAnalyseAm")]
        public DateTime? LetzteAnalyseAm
        {
            get => _letzteAnalyseAm;
            set
            {
                _letzteAnalyseAm = value;
                OnPropertyChanged(nameof(LetzteAnalyseAm));
                OnPropertyChanged(nameof(LetzteAnalyseText));
            }
        }

        /// <summary>
        /// The column is named AnalyseStatus but the property is AnalyseStatusValue, so the Column
        /// attribute carries the mapping. The setter accepts any int, including values that have no
        /// AnalyseStatus member.
        /// </summary>
        private int _analyseStatus;
        [Column("AnalyseStatus")]
        public int AnalyseStatusValue
        {
            get => _analyseStatus;
            set
            {
                _analyseStatus = value;
                OnPropertyChanged(nameof(AnalyseStatusValue));
                OnPropertyChanged(nameof(AnalyseStatusEnum));
                OnPropertyChanged(nameof(AnalyseStatusText));
            }
        }

        /// <summary>
        /// Casts the raw int without a range check; assignments go through AnalyseStatusValue so
        /// that all three notifications fire. JsonIgnore leaves only the int in serialized data.
        /// </summary>
        [JsonIgnore]
        public AnalyseStatus AnalyseStatusEnum
        {
            get => (AnalyseStatus)_analyseStatus;
            set => AnalyseStatusValue = (int)value;
        }

        private string _analyseQuelle = "";
        [Column("AnalyseQuelle")]
        public string AnalyseQuelle
        {
            get => _analyseQuelle;
            set { _analyseQuelle = value; OnPropertyChanged(nameof(AnalyseQuelle)); }
        }

        private string _analyseZusammenfassung = "";
        [Column("AnalyseZusammenfassung")]
        public string AnalyseZusammenfassung
        {
            get => _analyseZusammenfassung;
            set { _analyseZusammenfassung = value; OnPropertyChanged(nameof(AnalyseZusammenfassung)); }
        }

        private DateTime _erstelltAm;
        [Column("ErstelltAm")]
        public DateTime ErstelltAm
        {
            get => _erstelltAm;
            set { _erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); }
        }

        private DateTime _geaendertAm;
        [Column("GeaendertAm")]
        public DateTime GeaendertAm
        {
            get => _geaendertAm;
            set { _geaendertAm = value; OnPropertyChanged(nameof(GeaendertAm)); }
        }

        private string _erstelltVon = "";
        [Column("ErstelltVon")]
        public string ErstelltVon
        {
            get => _erstelltVon;
            set { _erstelltVon = value; OnPropertyChanged(nameof(ErstelltVon)); }
        }

        private string _geaendertVon = "";
        [Column("GeaendertVon")]
        public string GeaendertVon
        {
            get => _geaendertVon;
            set { _geaendertVon = value; OnPropertyChanged(nameof(GeaendertVon)); }
        }

        // ════════════════════════════════════════
        //  COMPUTED
        // ════════════════════════════════════════

        [JsonIgnore]
        public string LetzteAnalyseText =>
            LetzteAnalyseAm.HasValue
                ? $"Letzte Analyse: {LetzteAnalyseAm:dd.MM.yyyy HH:mm}"
                : "Noch nicht analysiert";

        /// <summary>
        /// Maps each known enum member to a German label; a stored int with no matching member
        /// falls to the discard arm and shows "Unbekannt", so a member added to AnalyseStatus needs
        /// its own arm here to get a label.
        /// </summary>
        [JsonIgnore]
        public string AnalyseStatusText => AnalyseStatusEnum switch
        {
            AnalyseStatus.NichtAnalysiert => "Nicht analysiert",
            AnalyseStatus.Laeuft => "Analyse läuft…",
            AnalyseStatus.Abgeschlossen => "Analyse abgeschlossen",
            AnalyseStatus.Fehler => "Analyse fehlgeschlagen",
            _ => "Unbekannt"
        };
    }
}
