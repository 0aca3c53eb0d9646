namespace BribeRio.SharedModels;

public enum EuerAbzugsart
{
    /// <summary>
    /// Zero means not specified, and is the default value.
    /// </summary>
    NichtAngegeben = 0,
    VollAbziehbar = 1,
    BeschraenktBewirtung = 2,
    BeschraenktGeschenk = 3,
    BeschraenktReise = 4,
    BeschraenktKfz = 5,
    BeschraenktArbeitszimmer = 6,
    NichtAbziehbar = 7
}

public enum EuerHinweisGrund
{
    /// <summary>
    /// Starts at 1. No member has value 12, so casting 12 gives an unnamed value. Each reason keeps
    /// its number when others are added.
    /// </summary>
    BezahltOhneZahlungsdatum = 1,
    KeinBelegtyp = 2,
    AbschreibungNichtGerechnet = 3,
    MoeglicheSteuerzahlungNichtGekennzeichnet = 4,
    EinnahmenseiteNichtGeladen = 5,
    ZahlungOhneForderung = 6,
    GebuehrNichtGerechnet = 7,
    ZahlungenNichtImLedger = 8,
    SteuerstatusUnbekannt = 9,
    MoeglicherDoppelbeleg = 10,
    KomponentenGehenNichtAuf = 11,
    ForderungsbetraegeUnstimmig = 13,
    LedgerNichtLesbarKopffeldWeg = 14,
    SpiegelfehlerNachgeholt = 15,
    SteuerstatusAusStammdatenAbgeleitet = 16,
    AnlagegutOhneAfaRechnung = 17,
    AnlagegutNichtRechenbar = 18,
    AnlagenregisterNichtLesbar = 19,
    AnlagegutNichtVollNeutralisiert = 20,
    AnlagegutUeberNeutralisiert = 21,
    AnlagegutKommtAlsGwgInBetracht = 22,
    AfaGrenzeNichtHinterlegt = 23,
    SammelpostenJahreswahlWidersprochen = 24,
    SammelpostenAusserhalbDesBandes = 25,
    AnlagenabgangErloesNichtZerlegt = 26,
    ZehnTageRegelOhneFaelligkeit = 27,
    ZehnTageGrenzeNichtHinterlegt = 28,
    ZahlungAufSpiegelbelegOhneDeckung = 29,
    ZahlungAufStorniertemDokument = 30,
    ZahlungAufStorniertemBeleg = 31,
    ZahlungAufNichtGerechneterBelegart = 32,
    ZahlungAufEntwurfsdokument = 33,
    ZuordnungsartNichtGerechnet = 34,
    BelegtypNichtEingeordnet = 35,
    KontierungNichtAufloesbar = 36,
    AnlagekontoOhneWirtschaftsgut = 37,
    GwgKontoOhneWirtschaftsgut = 38,
    KontierungNichtAufloesbarAnlageverdacht = 39,
    AbzugsbeschraenkungNichtGerechnet = 40,
    NichtAbziehbareAusgabeNichtNeutralisiert = 41,
    GeschenkegrenzeNichtPruefbar = 42,
    AbzugsbeschraenkungAmAnlagegutNichtGerechnet = 43,
    AnzahlungsbetragNichtBestimmbar = 44,
    AnzahlungsZuflussNichtBestimmbar = 45,
    FeststellungRegeldrift = 46,
    FeststellungBestandsdriftOhneStorno = 47,
    FeststellungBestandsdriftMitStorno = 48,
    FeststellungNachzuegler = 49,
    FeststellungNichtPruefbar = 50,
    FeststellungNurEinfuegenNichtGesichert = 51,
    FeststellungRahmenWeichtAb = 52,
    WirtschaftsjahrImZeitraumMehrdeutig = 53,
    WirtschaftsjahrWidersprichtDatevProfil = 54
}
