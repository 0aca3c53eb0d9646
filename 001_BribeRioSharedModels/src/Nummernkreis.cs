/*
 * Maps one row of the Nummernkreise table, which describes how a company's document numbers are
 * built: prefix, date format, running number, suffix and an optional start number, per user,
 * company and document type. Every setter stores the value and raises PropertyChanged so bound
 * views refresh. The document type is held twice: StrDokumentTyp is the persisted column text and
 * DokumentTyp the enum, and setting either one updates the other. NummernkreisRegel groups and
 * compares circles by StrDokumentTyp, Präfix and Datum. LaufendeNr, DokumentTyp and DatumOptions
 * carry JsonIgnore, so they are left out of the serialized row.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.EnumExtensions;
using Supabase.Postgrest.Attributes;
using System.ComponentModel;
using Supabase.Postgrest.Models;
using System.Collections.ObjectModel;

namespace BribeRio.SharedModels;

[Table("Nummernkreise")]
public class Nummernkreis : BaseModel, INotifyPropertyChanged
{
    /// <summary>
    /// The false argument tells postgrest-csharp not to include the key in insert payloads.
    /// </summary>
    [PrimaryKey("id", false)]
    public int ID
    {
        get => id;
        // Unlike the text columns below, ID, User_Id and FirmaID raise PropertyChanged even when
        // the assigned value equals the current one.
        set
        {
            id = value;
            OnPropertyChanged(nameof(ID));
        }

    }
    private int id;

    [Column("user_id")]
    public Guid User_Id
    {
        get => user_id;
        set
        {
            user_id = value;
            OnPropertyChanged(nameof(User_Id));
        }
    }
    private Guid user_id;

    [Column("firma_id")]
    public int FirmaID 
    {
        get => firmaID; 
        set
        {
            firmaID = value;
            OnPropertyChanged(nameof(FirmaID));
        }
    }
    private int firmaID;

    [Column("Praefix")]  
    public string? Präfix { 
        get => _präfix;
        set
        {
            // The equality check suppresses the notification when the same prefix is assigned
            // again.
            if (_präfix != value)
            {
                _präfix = value;
                OnPropertyChanged(nameof(Präfix));
            }
        }
    }
    private string? _präfix;

    /// <summary>
    /// Holds a date-format token such as those listed in DatumOptions; NummernkreisRegel treats
    /// null or blank the same as "Keine".
    /// </summary>
    [Column("Datum")]
    public string? Datum 
    {
        get => _datum;
        set
        {
            if (_datum != value)
            {
                _datum = value;
                OnPropertyChanged(nameof(Datum));
            }

        }
    }
    private string? _datum;

    /// <summary>
    /// Not serialized, so it is never read from or written to the table; it is filled only by the
    /// five-argument constructor or by callers.
    /// </summary>
    [JsonIgnore]
    public string? LaufendeNr 
    { 
        get => _laufendeNr;
        set
        {
            if(_laufendeNr != value) 
            {
                _laufendeNr = value;
                OnPropertyChanged(nameof(LaufendeNr));

            }
        } 
    }
    private string? _laufendeNr;

    [Column("Suffix")]  
    public string? Suffix 
    { 
        get => _suffix;
        set
        {
            if(_suffix != value)
            {
                _suffix = value;
                OnPropertyChanged(nameof(Suffix));

            }
        }
    }
    private string? _suffix;

    /// <summary>
    /// Gewünschte Startnummer: diese Nummer (bzw. die über dem Kreisfortschritt stehende) wird verwendet —
    /// <see langword="null"/> bzw. 1 = aus der Historie weiterzählen. Kreise mit gleichem Präfix teilen sich einen Nummernraum.
    /// </summary>
    [Column("Startnummer", NullValueHandling = NullValueHandling.Ignore)]
    public int? Startnummer
    {
        // The column is declared with NullValueHandling.Ignore, so a null start number is left out
        // of the payload. NummernkreisRegel.NaechsteNr treats null and 1 alike, e.g. highest 41
        // and start null gives 42, while start 100 gives 100.
        get => _startnummer;
        set
        {
            if (_startnummer != value)
            {
                _startnummer = value;
                OnPropertyChanged(nameof(Startnummer));
            }
        }
    }
    private int? _startnummer;

    [JsonIgnore]
    public DokumentArt DokumentTyp
    {
        get => _dokumentTyp;
        set
        {
            // Overwrites the persisted text with the enum's description, so the column always
            // follows the enum; both notifications are raised because two bindable properties
            // changed.
            _dokumentTyp = value;
            _strDokumentTyp = _dokumentTyp.GetDescription();
            OnPropertyChanged(nameof(DokumentTyp));
            OnPropertyChanged(nameof(StrDokumentTyp));
        }
    }
    private DokumentArt _dokumentTyp;

    [Column("DokumentTyp")]
    public string? StrDokumentTyp
    {
        get => _strDokumentTyp;
        set
        {
            _strDokumentTyp = value;

            // A known text is passed to the DokumentTyp setter, which then replaces
            // _strDokumentTyp with the enum's description. An unknown text falls through to
            // default: DokumentTyp keeps its previous value and the raw text stays stored. For a
            // known text, both notifications fire twice, once from the DokumentTyp setter and once
            // below.
            switch (_strDokumentTyp)
            {
                case "Rechnung":
                    DokumentTyp = DokumentArt.Rechnung;
                    break;
                case "Angebot":
                    DokumentTyp = DokumentArt.Angebot;
                    break;
                case "Auftrag":
                    DokumentTyp = DokumentArt.Auftrag;
                    break;
                case "Gutschrift":
                    DokumentTyp = DokumentArt.Gutschrift;
                    break;
                case "Mahnung":
                    DokumentTyp = DokumentArt.Mahnung;
                    break;
                case "Lieferschein":
                    DokumentTyp = DokumentArt.Lieferschein;
                    break;
                case "Auftragsbestätigung":
                    DokumentTyp = DokumentArt.Auftragsbestaetigung;
                    break;
                case "Stornorechnung":
                    DokumentTyp = DokumentArt.Stornorechnung;
                    break;
                case "Bestellung":
                    DokumentTyp = DokumentArt.Bestellung;
                    break;
                case "Proforma-Rechnung":
                    DokumentTyp = DokumentArt.ProformaRechnung;
                    break;
                case "Rechnungskorrektur":
                    DokumentTyp = DokumentArt.Rechnungskorrektur;
                    break;
                case "Abschlagsrechnung":
                    DokumentTyp = DokumentArt.Abschlagsrechnung;
                    break;
                case "Schlussrechnung":
                    DokumentTyp = DokumentArt.Schlussrechnung;
                    break;
                case "Packliste":
                    DokumentTyp = DokumentArt.Packliste;
                    break;
                case "Handelsrechnung":
                    DokumentTyp = DokumentArt.Handelsrechnung;
                    break;
                case "Wiederkehrende Rechnung":
                    DokumentTyp = DokumentArt.WiederkehrendeRechnung;
                    break;
                case "Empfangsbestätigung":
                    DokumentTyp = DokumentArt.Empfangsbestatiegung;
                    break;
                case "Schreiben":
                    DokumentTyp = DokumentArt.Schreiben;
                    break;
                case "Rücksendeschein":
                    DokumentTyp = DokumentArt.Ruecksendeschein;
                    break;
                case "Ankaufsformular":
                    DokumentTyp = DokumentArt.Ankaufsformular;
                    break;
                default:
                    break;
            }
            OnPropertyChanged(nameof(StrDokumentTyp));
            OnPropertyChanged(nameof(DokumentTyp));
        }
    }
    private string? _strDokumentTyp;

    /// <summary>
    /// Each instance gets its own bindable list of the offered date formats; it is not serialized.
    /// </summary>
    [JsonIgnore]
    public ObservableCollection<string> DatumOptions { get; set; } = new ObservableCollection<string>
    {
        "Keine",
        "JJJJ",
        "JJJJMM"
    };



    public Nummernkreis()
    {
        
    }

    public Nummernkreis(string präfix, string datum, string laufendeNr, string suffix, DokumentArt dokument)
    {
        
        Präfix = präfix;
        Datum = datum;
        LaufendeNr = laufendeNr;
        Suffix = suffix;
        // Assigned last; through its setter this also fills StrDokumentTyp, so the persisted type
        // is set as well.
        DokumentTyp = dokument;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

}
