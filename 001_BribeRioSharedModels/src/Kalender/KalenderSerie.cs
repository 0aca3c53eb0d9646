/*
 * Holds a recurrence rule as a row of the Kalender_Serien table, mapped through Supabase Postgrest
 * attributes. Each setter raises PropertyChanged only when the stored value actually changes.
 * GleicheRegel compares every rule field to tell whether an equivalent series already exists.
 * Kopie hands out a copy with no bound listeners.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kalender;

[Table("Kalender_Serien")]
public class KalenderSerie : BaseModel, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Maske für "Werktags" (Mo–Fr) bei wöchentlicher Serie.</summary>
    public const int MaskeWerktage = 0b0011111;

    private int id;
    [PrimaryKey("id", false)]
    public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(); } } }

    private int firma_id;
    [Column("firma_id")]
    public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(); } } }

    private KalenderSerienTyp typ = KalenderSerienTyp.Woechentlich;

    [Column("typ")]
    public KalenderSerienTyp Typ { get => typ; set { if (typ != value) { typ = value; OnPropertyChanged(); } } }

    /// <summary>
    /// Values below 1 are treated as 1 by GleicheRegel, IstWerktags and KalenderSerienRechner.
    /// </summary>
    private int intervall = 1;

    [Column("intervall")]
    public int Intervall { get => intervall; set { if (intervall != value) { intervall = value; OnPropertyChanged(); } } }

    /// <summary>
    /// Bit i stands for weekday i with Monday = 0, as read by KalenderSerienRechner. For example,
    /// 0b0011111 sets bits 0–4, Monday to Friday.
    /// </summary>
    private int wochentage_maske;

    [Column("wochentage_maske")]
    public int WochentageMaske { get => wochentage_maske; set { if (wochentage_maske != value) { wochentage_maske = value; OnPropertyChanged(); } } }

    /// <summary>
    /// The calculator uses this only if it is 1–31, otherwise the first start's day. Days past a
    /// month's end are clamped, so 31 in April becomes 30.
    /// </summary>
    private int monatstag;

    [Column("monatstag")]
    public int Monatstag { get => monatstag; set { if (monatstag != value) { monatstag = value; OnPropertyChanged(); } } }

    /// <summary>
    /// Used only for yearly series; outside 1–12 the calculator takes the first start's month
    /// instead.
    /// </summary>
    private int monat;

    [Column("monat")]
    public int Monat { get => monat; set { if (monat != value) { monat = value; OnPropertyChanged(); } } }

    private KalenderSerienEnde ende_typ;

    [Column("ende_typ")]
    public KalenderSerienEnde EndeTyp { get => ende_typ; set { if (ende_typ != value) { ende_typ = value; OnPropertyChanged(); } } }

    private DateTime? ende_am;

    [Column("ende_am")]
    public DateTime? EndeAm { get => ende_am; set { if (ende_am != value) { ende_am = value; OnPropertyChanged(); } } }

    /// <summary>
    /// Only read when EndeTyp is NachAnzahl; the calculator counts values below 1 as 1.
    /// </summary>
    private int max_anzahl;

    [Column("max_anzahl")]
    public int MaxAnzahl { get => max_anzahl; set { if (max_anzahl != value) { max_anzahl = value; OnPropertyChanged(); } } }

    /// <summary>
    /// Defaults to local time at construction.
    /// </summary>
    private DateTime erstellt_am = DateTime.Now;

    [Column("erstellt_am")]
    public DateTime ErstelltAm { get => erstellt_am; set { if (erstellt_am != value) { erstellt_am = value; OnPropertyChanged(); } } }

    /// <summary>Jährlich am gleichen Datum.</summary>
    public static KalenderSerie Jaehrlich(DateTime tag) => new()
    {
        Typ = KalenderSerienTyp.Jaehrlich,
        Intervall = 1,
        Monat = tag.Month,
        Monatstag = tag.Day,
        EndeTyp = KalenderSerienEnde.Nie,
    };

    /// <summary>
    /// Gibt es schon eine Serie mit exakt der gleichen Regel? Dann wird nur
    /// der Termin verknüpft statt eine zweite identische Serie anzulegen.
    /// </summary>
    public bool GleicheRegel(KalenderSerie? andere)
    {
        // Intervals are normalised before comparing, so 0 and 1 count as the same rule.
        if (andere is null || Typ != andere.Typ
            || Math.Max(1, Intervall) != Math.Max(1, andere.Intervall)
            || WochentageMaske != andere.WochentageMaske
            || Monatstag != andere.Monatstag
            || Monat != andere.Monat
            || EndeTyp != andere.EndeTyp)
            return false;

        // Only the calendar date matters, since the calculator also ends on the date alone. Two
        // nulls are equal, but null and a date are not.
        if (EndeAm?.Date != andere.EndeAm?.Date) return false;
        return MaxAnzahl == andere.MaxAnzahl;
    }

    public KalenderSerie Kopie()
    {
        var k = (KalenderSerie)MemberwiseClone();
        // Without this, changes to the copy would notify the original's subscribers.
        k.PropertyChanged = null; // der Clone wird nicht live gebunden
        return k;
    }

    /// <summary>Wöchentlich werktags (Mo–Fr) im Abstand von einer Woche.</summary>
    [JsonIgnore]
    public bool IstWerktags => Typ == KalenderSerienTyp.Woechentlich
                               && Math.Max(1, Intervall) == 1
                               && WochentageMaske == MaskeWerktage;
}
