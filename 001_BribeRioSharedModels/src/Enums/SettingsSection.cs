/*
 * Names the sections of the Settings window with implicit values, Firma being 0 and Produkte 31,
 * so inserting a member shifts every later value and any persisted number would then point at a
 * different section.
 */
namespace BribeRio.SharedModels.Enums;

/// <summary>Sections in the Settings window.</summary>
public enum SettingsSection
{
    Firma,
    FirmaBenutzer,
    RollenRechte,
    Logo,
    Nummernkreise,
    Textbausteine,
    Email,
    AppEinstellungen,
    SqlServer,
    Spalten,
    Bankverbindungen,
    Etikett,
    Versand,
    Faelligkeit,
    Skonto,
    AktiveSitzungen,
    WerkstattLayouts,
    KundenInfoTexte,
    Datev,
    AutomaNet,
    OssKonfiguration,
    DokumentKonditionen,
    OssMeldung,
    OssLedger,
    EbayKosten,
    KiGuthaben,
    BribeRioAi,
    Mahnwesen,
    Zahlungsarten,
    Schnittstellen,
    Kunden,
    Produkte,
}
