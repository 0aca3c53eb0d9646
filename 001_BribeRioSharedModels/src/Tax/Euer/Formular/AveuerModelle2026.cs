/*
 * Hold the data of the 2026 asset schedule: an input card per asset, the link from an EÜR source
 * to a card, the values computed per card and the overall result. The classes have no behavior of
 * their own. Strings start empty and dictionaries and lists start as new instances, so a fresh
 * object holds no null there. Amounts are decimal throughout, and nullable members keep a value
 * left open apart from an entered zero. Field contributions use string field ids as keys, per card
 * in AveuerAnlagenErgebnis2026 and for the whole run in AveuerRechenErgebnis2026.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax.Euer.Formular;

/// <summary>Eine Anlagekarte der AVEÜR 2026 mit Registerbezug, Jahreswerten, Abgang und Bestätigungen.</summary>
public sealed class AveuerAnlage2026
{
    public string Id { get; set; } = "";
    public int RegisterId { get; set; }
    public int QuellBelegId { get; set; }
    public string Bezeichnung { get; set; } = "";
    public AveuerAnlagenklasse Klasse { get; set; }
    public AveuerVerfahren Verfahren { get; set; }
    public AveuerZuordnung Zuordnung { get; set; }
    /// <summary>
    /// Defaults to 100, so a card counts as fully owned until a lower share is set; the scale runs
    /// in percent, not as a fraction of one.
    /// </summary>
    public decimal EigentumsanteilProzent { get; set; } = 100m;
    public bool ReinesElektrofahrzeug { get; set; }
    public bool ElektroOderPlugInHybrid { get; set; }
    public bool SelbstaendigNutzbar { get; set; }

    public DateTime Anschaffungsdatum { get; set; }
    public DateTime AfaBeginn { get; set; }
    public int NutzungsdauerMonate { get; set; }
    /// <summary>
    /// Null leaves the degressive rate open, which is not the same as an entered rate of zero.
    /// </summary>
    public decimal? DegressiverSatzProzent { get; set; }
    public int? WechselZuLinearJahr { get; set; }
    public decimal Gesamtleistung { get; set; }
    public decimal Jahresleistung { get; set; }

    public decimal HistorischeAnschaffungskosten { get; set; }
    /// <summary>
    /// Nullable here but plain decimal in AveuerAnlagenErgebnis2026.BuchwertAnfang, so a card may
    /// leave the opening book value open while every result carries a number.
    /// </summary>
    public decimal? BuchwertAnfang { get; set; }
    public decimal Zugaenge { get; set; }
    public decimal Minderungen { get; set; }
    public decimal AfaBemessungsgrundlage { get; set; }
    public decimal NettoGrenzbetrag { get; set; }
    public decimal VorjahresSonderAfa { get; set; }
    public decimal SonderAfa { get; set; }
    /// <summary>
    /// ManuelleAfa and ManuelleSonderAfa stay null unless a manual amount is entered; an entered
    /// zero is a real value, not a missing one.
    /// </summary>
    public decimal? ManuelleAfa { get; set; }
    public decimal? ManuelleSonderAfa { get; set; }
    public decimal IabHinzurechnung { get; set; }
    public decimal IabHerabsetzung { get; set; }
    public int? IabUrsprungsjahr { get; set; }

    public AveuerAbgangsart Abgangsart { get; set; }
    public AveuerAbgangsfall Abgangsfall { get; set; }
    public bool TeilOderRatenfall { get; set; }
    public DateTime? AbgangDatum { get; set; }
    public DateTime? ZuflussDatum { get; set; }
    public decimal? ErloesNetto { get; set; }
    public decimal? ErloesUmsatzsteuer { get; set; }
    public decimal? Entnahmewert { get; set; }
    public decimal? ManuellerSteuerlicherAbgang { get; set; }
    public string? EinnahmenZielfeldId { get; set; }

    public bool NichtImJahrEnthalten { get; set; }
    public string AusschlussBegruendung { get; set; } = "";
    public bool NachweiseVorhanden { get; set; }
    public bool JahreswerteGeprueft { get; set; }
    public bool VoraussetzungenBestaetigt { get; set; }
    public bool SonderAfaVoraussetzungenBestaetigt { get; set; }
    public bool GebaeudeSonderAfa7bBestaetigt { get; set; }
    public bool FinanzTeilabzugGeprueft { get; set; }
    public string Pruefvermerk { get; set; } = "";
    public string ZahlungsOderBewertungsnachweis { get; set; } = "";
    public string HinweisAusRegister { get; set; } = "";
}

/// <summary>Die Zuordnung einer Quelle der EÜR zu einer Anlagekarte, mit Begründung.</summary>
public sealed class AveuerQuellenzuordnung2026
{
    public string QuellId { get; set; } = "";
    public string AnlageId { get; set; } = "";
    public string Begruendung { get; set; } = "";
}

/// <summary>Die Jahreswerte einer Anlagekarte und ihre Beiträge zu den Formularfeldern.</summary>
public sealed class AveuerAnlagenErgebnis2026
{
    public string Id { get; set; } = "";
    public string Bezeichnung { get; set; } = "";
    public AveuerAnlagenklasse Klasse { get; set; }
    public decimal HistorischeAnschaffungskosten { get; set; }
    public decimal BuchwertAnfang { get; set; }
    public decimal Zugang { get; set; }
    public decimal Afa { get; set; }
    public decimal SonderAfa { get; set; }
    public decimal Abgang { get; set; }
    public decimal BuchwertEnde { get; set; }
    public decimal ErloesNetto { get; set; }
    public decimal ErloesUmsatzsteuer { get; set; }
    /// <summary>
    /// Keyed by form field id and starts empty, so a caller can add entries without checking for
    /// null first.
    /// </summary>
    public Dictionary<string, decimal> Feldbeitraege { get; set; } = new();
    public string Rechenweg { get; set; } = "";
}

/// <summary>Das Ergebnis der AVEÜR-Rechnung: Feldbeiträge, Hinweise und die Anlagen.</summary>
public sealed class AveuerRechenErgebnis2026
{
    /// <summary>
    /// Uses the same string field keys as the per-card Feldbeitraege of the entries in Anlagen.
    /// </summary>
    public Dictionary<string, decimal> Feldbeitraege { get; set; } = new();
    public List<EuerFormularHinweis> Hinweise { get; set; } = new();
    public List<AveuerAnlagenErgebnis2026> Anlagen { get; set; } = new();
}
