/*
 * Holds one row of the partner_sync_status table as a Supabase Postgrest model that also raises
 * change notifications for data binding. Every setter stores its value and then raises
 * PropertyChanged for its own name. The setters of Ergebnis and AbgeschlossenAm also announce
 * ErgebnisText and DauerText, the computed labels that depend on them. String columns never hold
 * null, and the computed labels are kept out of JSON.
 */
using System;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;

namespace BribeRio.SharedModels.Partner
{
    /// <summary>
    /// Protokolliert jeden Synchronisationsvorgang zwischen zwei verknüpften Partnern.
    /// Dient als Audit-Trail für Nachweis- und Debugging-Zwecke.
    /// </summary>
    [Table("partner_sync_status")]
    public class PartnerSyncStatus : BaseModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised after each setter stores its value, so a bound view can refresh without reading
        /// the row again.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The setters pass nameof explicitly, so the CallerMemberName default only applies when a
        /// caller leaves the name out. With no subscribers the null-conditional call does nothing.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private int _id;
        /// <summary>
        /// The false argument keeps Id out of insert payloads, so the database assigns it and any
        /// value set here before an insert is not sent.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

        /// <summary>
        /// VerknuepfungId, FirmaId and PartnerFirmaId are plain integer columns, and nothing in
        /// this class checks that they match existing rows.
        /// </summary>
        private int _verknuepfungId;
        [Column("verknuepfung_id")]
        public int VerknuepfungId { get => _verknuepfungId; set { _verknuepfungId = value; OnPropertyChanged(nameof(VerknuepfungId)); } }

        private int _firmaId;
        [Column("firma_id")]
        public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

        private int _partnerFirmaId;
        [Column("partner_firma_id")]
        public int PartnerFirmaId { get => _partnerFirmaId; set { _partnerFirmaId = value; OnPropertyChanged(nameof(PartnerFirmaId)); } }

        private SyncRichtung _richtung;
        [Column("richtung")]
        public SyncRichtung Richtung { get => _richtung; set { _richtung = value; OnPropertyChanged(nameof(Richtung)); } }

        /// <summary>
        /// The Ergebnis setter also raises ErgebnisText, because that label is derived from
        /// Ergebnis and a bound view would otherwise keep showing the old text.
        /// </summary>
        private SyncErgebnis _ergebnis;
        [Column("ergebnis")]
        public SyncErgebnis Ergebnis { get => _ergebnis; set { _ergebnis = value; OnPropertyChanged(nameof(Ergebnis)); OnPropertyChanged(nameof(ErgebnisText)); } }

        private DateTime _gestartetAm;
        [Column("gestartet_am")]
        public DateTime GestartetAm { get => _gestartetAm; set { _gestartetAm = value; OnPropertyChanged(nameof(GestartetAm)); } }

        /// <summary>
        /// Setting AbgeschlossenAm also raises DauerText, since the duration label changes from the
        /// running text to a measured value once an end time exists.
        /// </summary>
        private DateTime? _abgeschlossenAm;
        [Column("abgeschlossen_am")]
        public DateTime? AbgeschlossenAm { get => _abgeschlossenAm; set { _abgeschlossenAm = value; OnPropertyChanged(nameof(AbgeschlossenAm)); OnPropertyChanged(nameof(DauerText)); } }

        /// <summary>
        /// The five article counters are stored as given, and the class does not require the parts
        /// to add up to ArtikelGesamt.
        /// </summary>
        private int _artikelGesamt;
        [Column("artikel_gesamt")]
        public int ArtikelGesamt { get => _artikelGesamt; set { _artikelGesamt = value; OnPropertyChanged(nameof(ArtikelGesamt)); } }

        private int _artikelAktualisiert;
        [Column("artikel_aktualisiert")]
        public int ArtikelAktualisiert { get => _artikelAktualisiert; set { _artikelAktualisiert = value; OnPropertyChanged(nameof(ArtikelAktualisiert)); } }

        private int _artikelNeu;
        [Column("artikel_neu")]
        public int ArtikelNeu { get => _artikelNeu; set { _artikelNeu = value; OnPropertyChanged(nameof(ArtikelNeu)); } }

        private int _artikelKonflikte;
        [Column("artikel_konflikte")]
        public int ArtikelKonflikte { get => _artikelKonflikte; set { _artikelKonflikte = value; OnPropertyChanged(nameof(ArtikelKonflikte)); } }

        private int _artikelFehler;
        [Column("artikel_fehler")]
        public int ArtikelFehler { get => _artikelFehler; set { _artikelFehler = value; OnPropertyChanged(nameof(ArtikelFehler)); } }

        /// <summary>
        /// Assigning null stores an empty string, so FehlerDetails and SyncHash are never null for
        /// readers.
        /// </summary>
        private string _fehlerDetails = "";
        [Column("fehler_details")]
        public string FehlerDetails { get => _fehlerDetails; set { _fehlerDetails = value ?? ""; OnPropertyChanged(nameof(FehlerDetails)); } }

        private string _syncHash = "";
        [Column("sync_hash")]
        public string SyncHash { get => _syncHash; set { _syncHash = value ?? ""; OnPropertyChanged(nameof(SyncHash)); } }

        private DateTime? _letzterErfolgreicherSync;
        [Column("letzter_erfolgreicher_sync")]
        public DateTime? LetzterErfolgreicherSync { get => _letzterErfolgreicherSync; set { _letzterErfolgreicherSync = value; OnPropertyChanged(nameof(LetzterErfolgreicherSync)); } }

        // ================================================================
        //  Berechnete Properties
        // ================================================================

        [JsonIgnore]
        public string ErgebnisText => Ergebnis switch
        {
            SyncErgebnis.Erfolgreich => "Erfolgreich",
            SyncErgebnis.TeilweiseErfolgreich => "Teilweise erfolgreich",
            SyncErgebnis.Fehlgeschlagen => "Fehlgeschlagen",
            SyncErgebnis.Konflikt => "Konflikte",
            SyncErgebnis.Abgebrochen => "Abgebrochen",
            _ => "Unbekannt"
        };

        /// <summary>
        /// Display text computed on every read and excluded from JSON, so it is never written back
        /// as a column.
        /// </summary>
        [JsonIgnore]
        public string DauerText
        {
            get
            {
                // A null AbgeschlossenAm is taken to mean the sync is still running, whatever
                // GestartetAm holds.
                if (!AbgeschlossenAm.HasValue) return "Läuft…";
                // Subtracts the start time from the end time as stored, without any time-zone
                // conversion between the two values.
                var dauer = AbgeschlossenAm.Value - GestartetAm;
                // Any span under one second, including a negative one, gives "<1s". Otherwise the
                // result has one decimal, so 12.34 seconds gives "12.3s", with the decimal
                // separator of the current culture.
                return dauer.TotalSeconds < 1 ? "<1s" : $"{dauer.TotalSeconds:F1}s";
            }
        }
    }
}
