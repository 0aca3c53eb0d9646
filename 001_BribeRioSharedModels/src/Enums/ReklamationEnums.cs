using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Richtung einer Reklamation/eines Mangelfalls. <see cref="GegenUns"/> bleibt
/// der Default und behält bisheriges Verhalten, <see cref="GegenLieferant"/>
/// kennzeichnet Retouren/Beanstandungen an Lieferanten.
/// </summary>
public enum ReklamationRichtung
{
    /// <summary>Reklamation eines Kunden (Standardfall).</summary>
    [Description("Reklamation eines Kunden")]
    GegenUns = 0,

    /// <summary>Reklamation beim Lieferanten (Retoure/Beanstandung).</summary>
    [Description("Reklamation beim Lieferanten")]
    GegenLieferant = 10
}

/// <summary>
/// Einordnung der Reklamation nach Haftung/Garantie/Kulanz.
/// </summary>
public enum ReklamationEinordnung
{
    /// <summary>
    /// Gewaehrleistung is 0, so an unclassified complaint reads as warranty unless Ungeklaert is
    /// set explicitly.
    /// </summary>
    [Description("Gewährleistung")]
    Gewaehrleistung = 0,

    [Description("Herstellergarantie")]
    Herstellergarantie = 1,

    [Description("Eigene Garantie")]
    EigeneGarantie = 2,

    [Description("Kulanz")]
    Kulanz = 3,

    [Description("Kostenpflichtiger Service")]
    KostenpflichtigerService = 4,

    [Description("Ungeklärt")]
    Ungeklaert = 5
}

/// <summary>
/// Entscheidungsoptionen einer Reklamation.
/// </summary>
public enum ReklamationEntscheidung
{
    /// <summary>
    /// Preisminderung is 0 and the default decision, so an empty decision cannot be told from an
    /// actual price reduction.
    /// </summary>
    [Description("Preisminderung")]
    Preisminderung = 0,

    [Description("Artikel wird zurückgegeben")]
    ArtikelWirdZurueckgegeben = 1,

    [Description("Wertgleicher Austausch")]
    WertgleicherAustausch = 2,

    [Description("Austausch mit Preisunterschied")]
    AustauschMitPreisunterschied = 3,

    [Description("Nachbesserung")]
    Nachbesserung = 4,

    [Description("Reparatur")]
    Reparatur = 5,

    [Description("Leistung wird erneut ausgeführt")]
    LeistungWirdErneutAusgefuehrt = 6,

    [Description("Kulanzlösung")]
    Kulanzloesung = 7,

    [Description("Teilweise anerkannt")]
    ReklamationTeilweiseAnerkannt = 8,

    /// <summary>
    /// Only this value calls for a reason from ReklamationAblehnungsgrund; the enum itself does not
    /// enforce that.
    /// </summary>
    [Description("Abgelehnt")]
    ReklamationAbgelehnt = 9,

    /// <summary>
    /// Marks a decision still open; it is the highest value, not a final outcome.
    /// </summary>
    [Description("Weitere Prüfung erforderlich")]
    WeiterePruefungErforderlich = 10
}

/// <summary>
/// Ablehnungsgründe (sinnvolle Auswahl, keine endlose Liste).
/// </summary>
public enum ReklamationAblehnungsgrund
{
    /// <summary>
    /// KeinMangelFestgestellt is 0 and so the reason an unset field shows.
    /// </summary>
    [Description("Kein Mangel festgestellt")]
    KeinMangelFestgestellt = 0,

    [Description("Unsachgemäße Nutzung")]
    UnsachgemaesseNutzung = 1,

    [Description("Normale Abnutzung")]
    NormaleAbnutzung = 2,

    [Description("Fremdeinwirkung")]
    Fremdeinwirkung = 3,

    [Description("Beschädigung durch den Kunden")]
    BeschaedigungDurchKunden = 4,

    [Description("Falscher Artikel eingesendet")]
    FalscherArtikelEingesendet = 5,

    [Description("Frist oder Voraussetzungen nicht erfüllt")]
    FristOderVoraussetzungenNichtErfuellt = 6,

    [Description("Prüfung nicht möglich")]
    PruefungNichtMoeglich = 7,

    /// <summary>
    /// SonstigerGrund is the catch-all and stays last.
    /// </summary>
    [Description("Sonstiger Grund")]
    SonstigerGrund = 8
}

/// <summary>
/// Rolle eines Geschäftsdokuments im Reklamations-Dokumentenkontext.
/// Legt eine fachlich saubere Einordnung fest (z. B. was eine Rechnungsdatei ist
/// und ob sie Korrektur/Storno enthält). Rein additive Enumeration.
/// </summary>
public enum ReklamationDokumentRolle
{
    /// <summary>Original-Rechnung/Ausgangs-Rechnung (Kontext, kein "Korrekturstatus").</summary>
    Originalrechnung = 0,

    /// <summary>Rechnungskorrektur (Storno/Korrekturbeleg) zur Originalrechnung.</summary>
    Rechnungskorrektur = 10,

    /// <summary>Lieferschein/Warenposition.</summary>
    Lieferschein = 20,

    /// <summary>Ersatz-Lieferschein (gleiche Lagerbewegung/neuer Auftrag).</summary>
    Ersatzlieferschein = 30,

    /// <summary>Prüfbericht/Diagnosebericht.</summary>
    Pruefbericht = 40,

    /// <summary>Retourenlabel/Versandlabel.</summary>
    Retourenlabel = 50,

    /// <summary>Auftrag/Einkaufsauftrag.</summary>
    Auftrag = 60,

    /// <summary>Sonstiges Geschäftsdokument.</summary>
    Sonstiges = 90
}
