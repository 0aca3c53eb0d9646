/*
 * Holds one reusable text block (name, title, intro text and closing text) mapped to the Supabase
 * table "TextBausteine". It tells bound UI about changes through INotifyPropertyChanged. Every
 * setter raises PropertyChanged on each assignment, except Standard, which raises it only when the
 * value actually changes. A block counts as stored once FirmaID is positive. CloneForDocument
 * builds an unbound, editable copy of the texts, so a single document can change them without
 * touching the stored block.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.EnumExtensions;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
    [Table("TextBausteine")]
    public class DokumentBausteinModel : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firmaID;
        private Guid user_id;
        private string name;
        private bool standard;
        private string einleitungstext;
        private string schlusstext;
        private bool isReadOnly;
        private bool isVisible;
        private string title;

        // Id und user_id gehören zusammen – aber die ID wird nicht gesendet
        
        [PrimaryKey("id", false)]
        public int ID
        {
            get => id;
            set { id = value; OnPropertyChanged(nameof(ID)); }
        }

        [Column("user_id")]
        public Guid User_Id
        {
            get => user_id;
            set { user_id = value; OnPropertyChanged(nameof(User_Id)); }
        }
        /// <summary>
        /// IsInDatabase tests this value, not ID. Zero therefore marks the block as not stored, and
        /// CloneForDocument relies on that.
        /// </summary>
        [Column("firma_id")]
        public int FirmaID
        {
            get => firmaID;
            set { firmaID = value; OnPropertyChanged(nameof(FirmaID)); }
        }

        [Column("Name")]
        public string Name
        {
            get => name;
            set { name = value; OnPropertyChanged(nameof(Name)); }
        }
        [Column("Title")]
        public string Title
        {
            get => title;
            set { title = value; OnPropertyChanged(nameof(Title)); }
        }

        /// <summary>
        /// Gibt an, ob dieser Baustein als Standard-Einstellung markiert ist.
        /// Änderungen an dieser Property lösen PropertyChanged aus und können verfolgt werden.
        /// </summary>
        [Column("Standard")]
        public bool Standard
        {
            get => standard; // Gibt den aktuellen Wert zurück, ohne ihn zu überschreiben
            set
            {
                // Assigning the same value again raises no event. Bindings that depend on Standard
                // are not refreshed by repeated identical assignments.
                if (standard != value) // Nur reagieren, wenn sich der Wert tatsächlich ändert
                {
                    standard = value;
                    OnPropertyChanged(nameof(Standard)); // Jetzt wird das PropertyChanged-Event ausgelöst
                }
            }
        }
        [Column("Einleitungstext")]
        public string Einleitungstext
        {
            get => einleitungstext;
            set { einleitungstext = value; OnPropertyChanged(nameof(Einleitungstext)); }
        }
        [Column("Schlusstext")]
        public string Schlusstext
        {
            get => schlusstext;
            set

            {

                schlusstext = value; OnPropertyChanged(nameof(Schlusstext)); }
        }

        [Column("IsReadOnly")]
        public bool IsReadOnly
        {
            get => isReadOnly;
            set
            {
                isReadOnly = value;
                OnPropertyChanged(nameof(IsReadOnly));
            }
        }

        /// <summary>
        /// Pure UI state that is excluded from JSON and never sent to the table. It starts as false
        /// unless a caller or CloneForDocument sets it.
        /// </summary>
        [JsonIgnore]
        public bool IsVisible
        {
            get => isVisible;
            set { isVisible = value; OnPropertyChanged(nameof(IsVisible)); }
        }


        /// <summary>
        /// True only for FirmaID greater than zero. A fresh instance or a CloneForDocument copy
        /// (FirmaID 0) reports false, whatever its other fields hold.
        /// </summary>
        [JsonIgnore]
        public bool IsInDatabase => firmaID > 0;

        /// <summary>
        /// Builds a new list on every read, with one entry per DokumentArt value in the order
        /// Enum.GetValues returns them (ascending underlying value). Each entry's text comes from
        /// GetDescription. Nothing is cached, so a combobox re-binding gets a fresh list each time.
        /// </summary>
        [JsonIgnore]
        public List<string> GetDokumentTypToCombobox
        {
            get
            {
                var names = new List<string>();

                foreach (var value in Enum.GetValues(typeof(DokumentArt)))
                {
                    names.Add(((DokumentArt)value).GetDescription());
                }

                return names;
            }
        }

        #region "PropertyChanged-Handling"
        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Erstellt eine In-Memory-Kopie für DOKUMENT-SPEZIFISCHE Texte (Einleitung/Schluss)
        /// </summary>
        public DokumentBausteinModel CloneForDocument()
        {
            // Only Name and the two texts are copied. Key, company and user are reset, so
            // IsInDatabase is false. Title gets a fixed label, and Standard and IsReadOnly are
            // cleared so the copy is editable and never the default. The setters fire
            // PropertyChanged during the initializer, but the new object has no subscribers yet.
            return new DokumentBausteinModel
            {
                ID = 0, // KEIN Primary Key - somit nicht DB-gebunden
                FirmaID = 0,
                User_Id = Guid.Empty,
                Name = Name,
                Title = "Dokument-spezifisch (temporär)",

                Standard = false,
                Einleitungstext = Einleitungstext,
                Schlusstext = Schlusstext,

                IsReadOnly = false,  // Änderbar, da nicht DB-Standard
                IsVisible = true     // Im UI sichtbar
            };
        }
    }
}
