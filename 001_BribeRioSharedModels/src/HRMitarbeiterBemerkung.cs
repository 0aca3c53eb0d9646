/*
 * Maps one note about an employee in HR_MitarbeiterBemerkungen, with text, an importance level, a
 * flag for showing it in a table and two timestamps. Importance is stored as an int column. It is
 * exposed a second time as an enum through a JsonIgnore wrapper that reads and writes the same
 * backing field. The other properties use the compare-assign-notify setter.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels;

[Table("HR_MitarbeiterBemerkungen")]
public class HrMitarbeiterBemerkung : BaseModel, INotifyPropertyChanged
{
    private int id;
    private int firma_id;
    private int mitarbeiter_id;
    /// <summary>
    /// text starts empty and in_tabelle_anzeigen starts true on a new note.
    /// </summary>
    private string text = "";
    private int wichtigkeit;
    private bool in_tabelle_anzeigen = true;
    /// <summary>
    /// Each timestamp calls DateTime.Now separately at construction, and no setter refreshes
    /// GeaendertAm.
    /// </summary>
    private DateTime erstellt_am = DateTime.Now;
    private DateTime geaendert_am = DateTime.Now;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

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

    [Column("text")] 
    public string Text 
    { 
        get { return this.text; } 
        set 
        { 
            if (this.text != value)
            {
                // A null assignment is stored as "", so Text never returns null after passing
                // through this setter.
                this.text = value ?? ""; 
                this.OnPropertyChanged("Text");
            }
        }
    }

    [Column("wichtigkeit")] 
    public int WichtigkeitInt 
    { 
        get { return this.wichtigkeit; } 
        set 
        { 
            if (this.wichtigkeit != value)
            {
                this.wichtigkeit = value; 
                this.OnPropertyChanged("WichtigkeitInt");
                // Raising Wichtigkeit as well keeps views bound to the enum form in step, because
                // that property has no backing field of its own.
                this.OnPropertyChanged("Wichtigkeit");
            }
        }
    }

    [JsonIgnore]
    public MitarbeiterBemerkungWichtigkeit Wichtigkeit
    {
        // The cast does not check the value. A stored int without a named enum member still yields
        // an enum value rather than an error.
        get => (MitarbeiterBemerkungWichtigkeit)WichtigkeitInt;
        // Setting the enum goes through WichtigkeitInt, so the change check and both notifications
        // happen there.
        set => WichtigkeitInt = (int)value;
    }

    [Column("in_tabelle_anzeigen")]
    public bool InTabelleAnzeigen
    {
        get { return this.in_tabelle_anzeigen; }
        set
        {
            if (this.in_tabelle_anzeigen != value)
            {
                this.in_tabelle_anzeigen = value;
                this.OnPropertyChanged("InTabelleAnzeigen");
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

    [Column("geaendert_am")] 
    public DateTime GeaendertAm 
    { 
        get { return this.geaendert_am; } 
        set 
        { 
            if (this.geaendert_am != value)
            {
                this.geaendert_am = value; 
                this.OnPropertyChanged("GeaendertAm");
            }
        }
    }
}
