/*
 * Declares the value sets for inventory campaigns: outcomes when releasing items, campaign phases
 * and statuses, protocol actions, steps, how a session came about, shelf responsibility and
 * overview filters. Phase and status are separate enums at different levels of detail. Only some
 * enums carry Description attributes with German display text; the others expose only their member
 * names.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

public enum InventurFreigabeAktion
{
    Anlegen,
    BereitsFreigegeben,
    NichtImUmfang,
    NichtMehrVorhanden,
    Archiviert,
    KonfliktEinzelinventur,
    KonfliktAndereKampagne,
    ErneutZaehlen,
    NichtErneutZaehlbar,
}

/// <summary>
/// Six phases against four statuses: Zaehlung, Pruefung and BereitZumAbschluss have no status of
/// the same name, so phase and status do not map one to one.
/// </summary>
public enum InventurKampagnePhase
{
    Vorbereitung,
    Zaehlung,
    Pruefung,
    BereitZumAbschluss,
    Abgeschlossen,
    Storniert,
}

public enum InventurKampagneProtokollAktion
{
    [Description("Angelegt")]
    Angelegt,

    [Description("Freigegeben")]
    Freigegeben,

    [Description("Abgeschlossen")]
    Abgeschlossen,

    /// <summary>
    /// The display text keeps the umlaut while the member name writes it as oe.
    /// </summary>
    [Description("Wieder geöffnet")]
    WiederGeoeffnet,

    [Description("Storniert")]
    Storniert,

    [Description("Verantwortlich geändert")]
    VerantwortlichGeaendert,

    [Description("Erneut zum Zählen freigegeben")]
    ErneutFreigegeben,
}

public enum InventurKampagneSchritt
{
    UmfangAendern,
    Freigeben,
    Abschliessen,
    Stornieren,
    ZustaendigkeitenAendern,
    WiederOeffnen,
}

public enum InventurKampagneSitzungArt
{
    [Description("Durch Freigabe angelegt")]
    Freigabe,

    [Description("Einzelinventur übernommen")]
    Uebernommen,
}

public enum InventurKampagneStatus
{
    [Description("Vorbereitung")]
    Vorbereitung,

    [Description("Laufend")]
    Laufend,

    [Description("Abgeschlossen")]
    Abgeschlossen,

    [Description("Storniert")]
    Storniert,
}

public enum InventurRegalZustaendigArt
{
    Niemand,
    EinePerson,
    Gemischt,
}

/// <summary>
/// The filter has no BereitZumAbschluss entry, so that phase cannot be selected by its own name;
/// Alle is member 0 and therefore the default.
/// </summary>
public enum InventurUebersichtFilter
{
    Alle,
    Vorbereitung,
    Zaehlung,
    Pruefung,
    Abgeschlossen,
    Storniert,
}
