using System;

namespace BribeRio.SharedModels.Statistik;

/// <summary>
/// Statistik-Zeile einer Dokument-Position, aus den Positionen eines
/// Dokuments projiziert (DokumentPositionSnapshot).
/// </summary>
public sealed class StatistikPositionZeile
{
    // --- Quell-Kopfdaten (aus dem Dokument) ---
    public int FirmaId { get; set; }
    public int DokumentId { get; set; }
    public int DokumentNr { get; set; }
    public string DokumentArt { get; set; } = "";
    public string DokumentStatus { get; set; } = "";
    public DateTime Rechnungsdatum { get; set; }
    public DateTime? Leistungsdatum { get; set; }
    /// <summary>
    /// The projection stores null here for ids of 0 or below.
    /// </summary>
    public int? KundeId { get; set; }                  // null = kein Kunde zugeordnet
    public Guid? ErstelltVonBenutzerId { get; set; }
    /// <summary>
    /// Defaults to 1 for rows built elsewhere; the projection always sets it, to −1, 0 or 1.
    /// Amounts are not multiplied by it.
    /// </summary>
    public int Vorzeichen { get; set; } = 1;

    // --- Position ---
    /// <summary>
    /// Index der Position in der gefilterten Positionsliste des Belegs (0-basiert).
    /// </summary>
    public int PositionIndex { get; set; }
    /// <summary>
    /// Null when the position's product id is 0 or below.
    /// </summary>
    public int? ProduktId { get; set; }
    public string ArtikelNrSnapshot { get; set; } = "";
    public string BezeichnungSnapshot { get; set; } = "";
    public string KategorieSnapshot { get; set; } = "";
    public string Einheit { get; set; } = "Stck.";
    public decimal Menge { get; set; }
    public decimal EinzelpreisNetto { get; set; }
    public decimal EinzelpreisBrutto { get; set; }
    public decimal RabattProzent { get; set; }
    public decimal UstProzent { get; set; }

    // --- Abgeleitet ---
    /// <summary>Netto-Positionswert der Zeile.</summary>
    public decimal ZeileNetto { get; set; }
    /// <summary>Brutto-Positionswert der Zeile.</summary>
    public decimal ZeileBrutto { get; set; }

    // --- Marge (nullable, kein Default 0) ---
    public decimal? EkNettoSnapshot { get; set; }
    /// <summary>EkNettoSnapshot ∙ Menge. Null = EK unbekannt.</summary>
    public decimal? ZeileEk { get; set; }

    // --- Audit ---
    public string Quelle { get; set; } = "Manuell";
}
