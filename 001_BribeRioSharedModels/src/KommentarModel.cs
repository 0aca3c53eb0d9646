/*
 * Holds one row of the Kommentare table mapped through Postgrest attributes, plus three UI-only
 * values marked JsonIgnore so they are not serialized with the row. The column-backed setters
 * store the value and raise PropertyChanged on every assignment, even when the value is unchanged.
 * Only the two bool setters skip the event when the value is unchanged. Erwaehnungen turns null
 * into an empty array, so its getter does not hand out null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using BribeRio.SharedModels.Kommentare;

namespace BribeRio.SharedModels;

[Table("Kommentare")]
public class KommentarModel : BaseModel, INotifyPropertyChanged
{
    /// <summary>
    /// The string fields start as null on a new instance, and the DateTime fields start as
    /// DateTime.MinValue until they are set.
    /// </summary>
    private int id;
    private string kommentar;
    private DateTime datum;
    private DateTime aenderungsDatum;
    private Guid userid;
    private int firmaId;
    private string modul;
    private int objektid;

    /// <summary>
    /// shouldInsert is false, so Postgrest omits id on insert and the database supplies it.
    /// </summary>
    [PrimaryKey("id", false)]
    public int ID
    {
        get => id;
        set
        {
            id = value;
            OnPropertyChanged(nameof(ID));
        }
    }

    [Column("kommentar")]
    public string Kommentar
    {
        get => kommentar;
        set
        {
            kommentar = value;
            OnPropertyChanged(nameof(Kommentar));
        }
    }

    /// <summary>
    /// Datum maps to created_at and AenderungsDatum maps to updated_at, so the property names do
    /// not match the column names.
    /// </summary>
    [Column("created_at")]
    public DateTime Datum
    {
        get => datum;
        set
        {
            datum = value;
            OnPropertyChanged(nameof(Datum));
        }
    }

    [Column("updated_at")]
    public DateTime AenderungsDatum
    {
        get => aenderungsDatum;
        set
        {
            aenderungsDatum = value;
            OnPropertyChanged(nameof(AenderungsDatum));
        }
    }

    [Column("userid")]
    public Guid UserID
    {
        get => userid;
        set
        {
            userid = value;
            OnPropertyChanged(nameof(UserID));
        }
    }

    [Column("firma_id")]
    public int FirmaID
    {
        get => firmaId;
        set
        {
            firmaId = value;
            OnPropertyChanged(nameof(FirmaID));
        }
    }

    [Column("modul")]
    public string Modul
    {
        get => modul;
        set
        {
            modul = value;
            OnPropertyChanged(nameof(Modul));
        }
    }

    [Column("objektid")]
    public int ObjektID
    {
        get => objektid;
        set
        {
            objektid = value;
            OnPropertyChanged(nameof(ObjektID));
        }
    }

    private bool isPinned;
    [JsonIgnore]
    public bool IsPinned
    {
        get => isPinned;
        set
        {
            // An equal value returns early, so setting the current state raises no event.
            if (isPinned == value) return;
            isPinned = value;
            OnPropertyChanged(nameof(IsPinned));
        }
    }

    // @Nennungen im Text.
    private IReadOnlyList<ErwaehnungsHinweis> erwaehnungen = Array.Empty<ErwaehnungsHinweis>();
    [JsonIgnore]
    public IReadOnlyList<ErwaehnungsHinweis> Erwaehnungen
    {
        get => erwaehnungen;
        set
        {
            // Null is stored as an empty array, so consumers can enumerate without a null check.
            // The event still fires on every set, even for the same list.
            erwaehnungen = value ?? Array.Empty<ErwaehnungsHinweis>();
            OnPropertyChanged(nameof(Erwaehnungen));
        }
    }

    private bool kannAntworten;
    [JsonIgnore]
    public bool KannAntworten
    {
        get => kannAntworten;
        set
        {
            if (kannAntworten == value) return;
            kannAntworten = value;
            OnPropertyChanged(nameof(KannAntworten));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged(string propertyName)
    {
        // The ?. operator makes this a no-op when no handler is attached.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
