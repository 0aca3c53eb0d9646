/*
 * Maps one approval request in HR_Genehmigungen: its type, the id of a referenced record, the
 * employee, status, decider, both comments, and the creation and decision times. Persisted
 * properties use the compare-assign-notify setter. Two JsonIgnore properties carry extra text that
 * stays out of the serialized row.
 */
using System;
using System.ComponentModel;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels;

[Table("HR_Genehmigungen")]
public class HrGenehmigung : BaseModel, INotifyPropertyChanged
{
    private int id;
    private int firma_id;
    /// <summary>
    /// typ and status are enum fields with no initializer, so a new request holds each enum's zero
    /// value until it is assigned.
    /// </summary>
    private GenehmigungsTyp typ;
    private int referenz_id;
    private int mitarbeiter_id;
    private GenehmigungsStatus status;
    /// <summary>
    /// The decider is identified by a nullable Guid, unlike the int employee id, and stays null
    /// until assigned.
    /// </summary>
    private Guid? genehmiger_id;
    private string? kommentar;
    private string? antwort_kommentar;
    /// <summary>
    /// erstellt_am takes the local DateTime.Now when the object is built, while entschieden_am
    /// stays null until set.
    /// </summary>
    private DateTime erstellt_am = DateTime.Now;
    private DateTime? entschieden_am;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Passing false keeps Id out of insert payloads, so the database assigns it.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id 
    { 
        get { return this.id; } 
        set 
        { 
            if (this.id != value)
            {
                this.id = value; 
                this.OnPropertyChanged("Id");
            }
        }
    }

    [Column("firma_id")] 
    public int Firma_Id 
    { 
        get { return this.firma_id; } 
        set 
        { 
            if (this.firma_id != value)
            {
                this.firma_id = value; 
                this.OnPropertyChanged("Firma_Id");
            }
        }
    }

    [Column("typ")]
    public GenehmigungsTyp Typ
    {
        get => this.typ;
        set
        {
            if (this.typ != value)
            {
                this.typ = value;
                OnPropertyChanged("Typ");
            }
        }
    }

    [Column("referenz_id")] 
    public int ReferenzId 
    { 
        get { return this.referenz_id; } 
        set 
        { 
            if (this.referenz_id != value)
            {
                this.referenz_id = value; 
                this.OnPropertyChanged("ReferenzId");
            }
        }
    }

    [Column("mitarbeiter_id")] 
    public int MitarbeiterId 
    { 
        get { return this.mitarbeiter_id; } 
        set 
        { 
            if (this.mitarbeiter_id != value)
            {
                this.mitarbeiter_id = value; 
                this.OnPropertyChanged("MitarbeiterId");
            }
        }
    }

    [Column("status")]
    public GenehmigungsStatus Status
    {
        get => this.status;
        set
        {
            if (this.status != value)
            {
                this.status = value;
                OnPropertyChanged("Status");
            }
        }
    }

    /// <summary>
    /// The property name GehmigerId differs from the column genehmiger_id. The Column attribute
    /// drives the mapping, and the notification string must keep matching the property name.
    /// </summary>
    [Column("genehmiger_id")] 
    public Guid? GehmigerId 
    { 
        get { return this.genehmiger_id; } 
        set 
        { 
            // Under lifted Guid? comparison, null to null counts as unchanged, while null to a
            // Guid raises GehmigerId.
            if (this.genehmiger_id != value)
            {
                this.genehmiger_id = value; 
                this.OnPropertyChanged("GehmigerId");
            }
        }
    }

    [Column("kommentar")] 
    public string? Kommentar 
    { 
        get { return this.kommentar; } 
        set 
        { 
            // Strings are compared by value. Null and an empty comment differ, so switching
            // between them raises a notification.
            if (this.kommentar != value)
            {
                this.kommentar = value; 
                this.OnPropertyChanged("Kommentar");
            }
        }
    }

    [Column("antwort_kommentar")] 
    public string? AntwortKommentar 
    { 
        get { return this.antwort_kommentar; } 
        set 
        { 
            if (this.antwort_kommentar != value)
            {
                this.antwort_kommentar = value; 
                this.OnPropertyChanged("AntwortKommentar");
            }
        }
    }

    [Column("erstellt_am")] 
    public DateTime ErstelltAm 
    { 
        get { return this.erstellt_am; } 
        set 
        { 
            if (this.erstellt_am != value)
            {
                this.erstellt_am = value; 
                this.OnPropertyChanged("ErstelltAm");
            }
        }
    }

    [Column("entschieden_am")] 
    public DateTime? EntschiedenAm 
    { 
        get { return this.entschieden_am; } 
        set 
        { 
            if (this.entschieden_am != value)
            {
                this.entschieden_am = value; 
                this.OnPropertyChanged("EntschiedenAm");
            }
        }
    }

    // Angereicherte Felder (nicht in der Datenbank gespeichert)
    [Newtonsoft.Json.JsonIgnore]
    public string MitarbeiterName { get; set; } = "";

    /// <summary>
    /// MitarbeiterName and BeschreibungText are plain auto-properties that start as empty strings
    /// and raise no PropertyChanged. Views bound to them are therefore not told of later updates.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public string BeschreibungText { get; set; } = "";
}
