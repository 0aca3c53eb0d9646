/*
 * Data classes for one firm's 2026 form state: header data, calculation inputs and results, a list
 * of 2025 advance-return entries and a list of notices. DfvQuellen fills Voranmeldungen from
 * stored 2025 records and validates it against FirmaId, Jahr, Quellart, Berechnungsart and the
 * activity dates of the same state. Each entry can carry a JSON snapshot of its source record
 * together with a hash of that snapshot.
 */
using System.ComponentModel.DataAnnotations;

namespace BribeRio.SharedModels.Tax.Dfv;

public sealed class DfvFormularStand
{
    public int SchemaVersion { get; set; } = 1;
    public string FormularVersion { get; set; } = "USt1H-2026-2025-12-29";
    public int FirmaId { get; set; }
    /// <summary>
    /// Defaults to 2026, the only year DfvQuellen.VoranmeldungenUebernehmen accepts for the state.
    /// </summary>
    public int Jahr { get; set; } = 2026;
    /// <summary>
    /// Set from local time whenever an instance is constructed.
    /// </summary>
    public DateTime ErstelltAm { get; set; } = DateTime.Now;
    public string Finanzamt { get; set; } = "";
    public string Steuernummer { get; set; } = "";
    public string WirtschaftsId { get; set; } = "";
    public string Unternehmer { get; set; } = "";
    public string Anschrift { get; set; } = "";
    public string Kontakt { get; set; } = "";
    public DfvBerechnungsart Berechnungsart { get; set; }
    /// <summary>
    /// VoranmeldungenUebernehmen sets this to EinzelneVoranmeldungen. Pruefen and Summen only run
    /// the month-coverage checks and totals for that value.
    /// </summary>
    public DfvQuellart Quellart { get; set; }
    public bool DauerfristBereitsGewaehrt { get; set; }
    /// <summary>
    /// Pruefen reads these dates only for GruendungImVorjahr. Both must lie in 2025, and a null
    /// TaetigkeitBis is treated as 31 Dec 2025.
    /// </summary>
    public DateTime? TaetigkeitVon { get; set; }
    public DateTime? TaetigkeitBis { get; set; }
    public decimal? VorjahrVerbleibendeVorauszahlungen { get; set; }
    public decimal? VorjahrAngerechneteSondervorauszahlung { get; set; }
    public decimal? ErwarteteVorauszahlungen { get; set; }
    public decimal? AbweichendeGruendungsSondervorauszahlung { get; set; }
    public int ErsterZeitraum { get; set; } = 1;
    public bool BerichtigteAnmeldung { get; set; }
    public bool VerrechnungGewuenscht { get; set; }
    public string Verrechnungswunsch { get; set; } = "";
    public bool SepaNichtVerwenden { get; set; }
    public int Ergaenzungsgrund { get; set; }
    public string ErgaenzendeAngaben { get; set; } = "";
    /// <summary>
    /// Both flags are reset to false every time the sources are imported, so they must be confirmed
    /// again afterwards.
    /// </summary>
    public bool QuellenVollstaendig { get; set; }
    public bool AngabenGeprueft { get; set; }
    public string Pruefvermerk { get; set; } = "";
    public int Taetigkeitsmonate { get; set; }
    public string Abweichungsgrund { get; set; } = "";
    public decimal? Berechnungsgrundlage { get; set; }
    public string BerechnungsNachweis { get; set; } = "";
    public string BerechnungErlaeuterung { get; set; } = "";
    public decimal? FormularZeile8 { get; set; }
    public decimal? Sondervorauszahlung { get; set; }
    public DateTime? RegulaereFrist { get; set; }
    /// <summary>
    /// Replaced wholesale on import. Pruefen rejects a null list or one with more than 1000
    /// entries.
    /// </summary>
    public List<DfvVoranmeldungNachweis> Voranmeldungen { get; set; } = [];
    public List<DfvHinweis> Hinweise { get; set; } = [];
}

public sealed class DfvVoranmeldungNachweis
{
    /// <summary>
    /// Each instance gets a fresh Guid. Pruefen requires these IDs to be non-empty and unique
    /// within the list.
    /// </summary>
    public Guid NachweisId { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Pruefen rejects any included entry whose year is not 2025.
    /// </summary>
    public int Jahr { get; set; } = 2025;
    public int Periode { get; set; } = 1;
    public UStVAZeitraum Zeitraum { get; set; }
    public bool Einbeziehen { get; set; } = true;
    /// <summary>
    /// Null is rejected by Pruefen for included entries, so zero has to be entered explicitly.
    /// </summary>
    public decimal? VerbleibendeVorauszahlung { get; set; }
    public decimal? AngerechneteSondervorauszahlung { get; set; }
    public bool Belegt { get; set; }
    public string Nachweis { get; set; } = "";
    public int QuellId { get; set; }
    public int QuellSpeicherVersion { get; set; }
    public int QuellFirmaId { get; set; }
    public UStVAStatus QuellStatus { get; set; }
    /// <summary>
    /// Holds the JSON snapshot written on import and its uppercase hex SHA-256. Any change to
    /// either makes ArchivPasst fail.
    /// </summary>
    public string QuellstandJson { get; set; } = "";
    public string QuellHash { get; set; } = "";
    public string QuellHinweis { get; set; } = "";
}

public sealed class DfvHinweis
{
    public bool Sperrend { get; set; }
    public string Code { get; set; } = "";
    public string Text { get; set; } = "";
}
