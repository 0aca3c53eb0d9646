namespace BribeRio.SharedModels.Lager.Belegkette;

/// <summary>Entscheidung je Kettenposition.</summary>
public enum BelegketteLagerEntscheidung
{
    /// <summary>
    /// Explicit numbers keep stored decisions stable. NichtGesetzt is 0, so a default value means
    /// no decision yet.
    /// </summary>
    NichtGesetzt = 0,
    /// <summary>Gleiche Menge im Abgangsbeleg wird wieder zugebucht (Rücknahme).</summary>
    Ruecknahme = 1,
    /// <summary>Menge von der alten auf die Ersatzrechnung umhängen.</summary>
    UebergabeAnErsatzrechnung = 2,
    /// <summary>Menge liegt schon auf der Ersatzrechnung.</summary>
    ErsatzrechnungUebernimmt = 3,
    /// <summary>Keine Lagerbuchung.</summary>
    KeineBuchung = 4,
    /// <summary>Kette unvollständig oder Widerspruch — manuell klären.</summary>
    KlaerungOffen = 5,
}

/// <summary>
/// Reasons use explicit numbers 0 to 17, so a new reason needs a fresh number rather than a reused
/// one.
/// </summary>
public enum BelegketteLagerGrund
{
    /// <summary>
    /// Default 0 means no reason is set, which is distinct from every real reason.
    /// </summary>
    NichtGesetzt = 0,
    /// <summary>Altbeleg vor Einführung des Bestandsjournals.</summary>
    AltbelegVorJournal = 1,
    /// <summary>Datum im Beleg fehlt.</summary>
    DatumFehlt = 2,
    /// <summary>Import oder Vorführung.</summary>
    ImportOderVorfuehrung = 3,
    /// <summary>Webshop-Bestellung.</summary>
    Webshop = 4,
    /// <summary>eBay-Bestellung.</summary>
    Ebay = 5,
    /// <summary>Bezug auf einen Lieferschein.</summary>
    LieferscheinBezug = 6,
    /// <summary>Bezug auf einen Versand.</summary>
    VersandBezug = 7,
    /// <summary>Menge weicht ab.</summary>
    MengeWeichtAb = 8,
    /// <summary>Abgangsseite bereits vollständig zurückgebucht.</summary>
    BereitsZurueckgebucht = 9,
    /// <summary>Kumulierte Rückbuchung größer als Abgang.</summary>
    MehrZurueckAlsAbgegangen = 10,
    /// <summary>Artikel nicht im Beleg.</summary>
    ArtikelNichtImBeleg = 11,
    /// <summary>Rückgabe bereits dokumentiert.</summary>
    RueckgabeDokumentiert = 12,
    /// <summary>Gutschrift vorhanden.</summary>
    GutschriftVorhanden = 13,
    /// <summary>Journal ohne Bestand.</summary>
    JournalOhneBestand = 14,
    /// <summary>Manuelle Buchung mit Belegbezug.</summary>
    ManuelleBuchungMitBelegbezug = 15,
    /// <summary>Kette unvollständig oder Widerspruch — manuell klären.</summary>
    KetteUnvollstaendig = 16,
    /// <summary>Bestandsjournal nicht lesbar.</summary>
    JournalNichtLesbar = 17,
}
