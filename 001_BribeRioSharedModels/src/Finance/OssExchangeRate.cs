using System;
using BribeRio.SharedModels.Attributes;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Finance;

/// <summary>
/// Spiegel von <c>public.oss_wechselkurse</c> (Migration 20260515123000_oss_twelve_step_process_enhancements.sql).
///
/// Wechselkurse werden je Quartal hinterlegt und sind tenant-ungebunden. Ein Manual-Override wird
/// via <see cref="ManuellGesetzt"/> + <see cref="OverrideGrund"/> markiert.
/// </summary>
[Table("oss_wechselkurse")]
public class OssExchangeRate : BaseModel
{
    /// <summary>
    /// The table has no tenant column; every tenant reads the same rates.
    /// </summary>
    [PrimaryKey("id")]
    public long Id { get; set; }

    [Column("jahr")]
    public int Jahr { get; set; }

    [Column("quartal")]
    public int Quartal { get; set; }

    [Column("waehrung")]
    public string Waehrung { get; set; } = string.Empty;

    /// <summary>
    /// The rate is units of foreign currency per euro; the converter divides by it.
    /// </summary>
    [Column("kurs")]
    [SqlDecimal(18, 6)]
    public decimal Kurs { get; set; }

    [Column("kurs_datum")]
    public DateTime KursDatum { get; set; }

    [Column("quelle")]
    public string Quelle { get; set; } = "EZB";

    [Column("abgerufen_am")]
    public DateTime AbgerufenAm { get; set; } = DateTime.UtcNow;

    [Column("manuell_gesetzt")]
    public bool ManuellGesetzt { get; set; }

    [Column("override_grund")]
    public string? OverrideGrund { get; set; }
}
