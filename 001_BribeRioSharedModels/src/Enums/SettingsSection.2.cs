namespace BribeRio.SharedModels.Enums;

/// <summary>Einstellungs-Bereiche für die zweigeteilte Master-Detail-Seite.</summary>
public enum SettingsSection
{
    /// <summary>
    /// Values are implicit, so each section's number is its position in the list. Inserting a
    /// member shifts every number after it. Add new sections at the end.
    /// </summary>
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
    /// <summary>
    /// The members from here on were added in sequence. Keep adding new sections below the last
    /// one.
    /// </summary>
    WerkstattLayouts, // Tn067: Bausteine der Struktur- und Info-Bereiche auf Belegen
    KundenInfoTexte, // Tn070: Kundenspezifische Info-Bereichs-Texte (je Belegkopf, je Partner)
    FreigabeWorkflow, // Tn071: Freigabe-Schritte je Dokumenttyp (Übergabe Modul 1 → Modul 3)
    Datev, // Tn072: DATEV-Export: Berater/Mandantennummer, Sachkontenrahmen, Sachkonten.
    AutomaNet, // Tn093: BribeRio-Shopverwaltung — AutomaNet-ERP-Anbindung (Handshakes/Apps).
    OssKonfiguration, // Tn143: OSS-Hauptschalter, Umsatzschwelle und Zeitraum-Fallbacks.    
    DokumentKonditionen, // Tn144: OSS-Zahlungsbedingungen, PayPal, Verkäufer-Bankverbindung.
    OssMeldung,    // Tn149: OSS-Import, Zuordnung und Pflichttextbausteine.
    OssLedger,    // Tn149: OSS-Umsatzsteuerschulden und Meldeperioden.
    EbayKosten,
    KiGuthaben, // Tn-KI-Guthaben: zentrales, optionales KI-Guthaben.
    BribeRioAi
}
