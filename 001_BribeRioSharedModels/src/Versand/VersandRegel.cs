/*
 * Maps one shipping rule row of versand_regeln onto a VersandBaseModel, whose setters each raise
 * PropertyChanged. A rule holds a name, a priority, an active flag, its condition as a JSON
 * string, and three optional result ids for carrier, service and packaging.
 */
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand;

[Table("versand_regeln")]
public class VersandRegel : VersandBaseModel
{
    private int _id;
    [PrimaryKey("id", false)]
    public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

    private int _firmaId;
    [Column("firma_id")]
    public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

    private string _name = "";
    [Column("name")]
    public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); } }

    private int _prioritaet;
    [Column("prioritaet")]
    public int Prioritaet { get => _prioritaet; set { _prioritaet = value; OnPropertyChanged(nameof(Prioritaet)); } }

    private bool _istAktiv = true;
    [Column("ist_aktiv")]
    public bool IstAktiv { get => _istAktiv; set { _istAktiv = value; OnPropertyChanged(nameof(IstAktiv)); } }

    /// <summary>
    /// Starts as an empty JSON object, and the setter also turns null into "{}", so code reading
    /// the condition gets a non-null string.
    /// </summary>
    private string _bedingungJson = "{}";
    [Column("bedingung_json")]
    public string BedingungJson { get => _bedingungJson; set { _bedingungJson = value ?? "{}"; OnPropertyChanged(nameof(BedingungJson)); } }

    /// <summary>
    /// The nullable result ids let a rule leave any of its three results unset.
    /// </summary>
    private int? _ergebnisCarrierId;
    [Column("ergebnis_carrier_id")]
    public int? ErgebnisCarrierId { get => _ergebnisCarrierId; set { _ergebnisCarrierId = value; OnPropertyChanged(nameof(ErgebnisCarrierId)); } }

    private int? _ergebnisServiceId;
    [Column("ergebnis_service_id")]
    public int? ErgebnisServiceId { get => _ergebnisServiceId; set { _ergebnisServiceId = value; OnPropertyChanged(nameof(ErgebnisServiceId)); } }

    private int? _ergebnisVerpackungId;
    [Column("ergebnis_verpackung_id")]
    public int? ErgebnisVerpackungId { get => _ergebnisVerpackungId; set { _ergebnisVerpackungId = value; OnPropertyChanged(nameof(ErgebnisVerpackungId)); } }
}
