/*
 * Defines the command names as string constants, collects them into read-only lists per area, and
 * gives each area a predicate that tells whether a command string belongs to it. Some predicates
 * compare against the exact constants of their area, while others only test a prefix such as
 * "cms_". A prefix predicate therefore also accepts strings that appear in no list. Every
 * predicate returns false for null. Lists and exact-match predicates are written out separately,
 * so a new command needs the constant, the list entry and, for exact-match areas, a new branch in
 * the predicate.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// All comparisons in this class are ordinal and case-sensitive. A command sent as "CMS_STATUS" or
/// " cms_status" is recognised by none of the predicates; only the exact lowercase values below
/// match.
/// </summary>
public static class SteuerungsBefehle
{
    /// <summary>
    /// This is the only entry in Bankabruf. IstBankabruf does not compare against it but tests the
    /// "bankabruf_" prefix, which this value carries.
    /// </summary>
    public const string BankabrufZeigen = "bankabruf_zeigen";

    public const string EditorLesen = "editor_lesen";

    public const string EditorAendern = "editor_aendern";

    public const string EditorRueckgaengig = "editor_rueckgaengig";

    public const string EditorVariante = "editor_variante";

    public const string EditorPruefen = "editor_pruefen";

    public const string EditorFokus = "editor_fokus";

    public const string EditorOeffnen = "editor_oeffnen";

    public const string EditorAusgabe = "editor_ausgabe";

    public const string EditorSpeichernAnfragen = "editor_speichern_anfragen";

    public const string CommunityVorschlag = "community_vorschlag";

    public const string CommunityVorschlagStand = "community_vorschlag_stand";

    /// <summary>
    /// The eBay values start with "ebay_", and so do the ebay_zentrale_ values further down.
    /// IstEbay therefore compares exact values rather than the prefix, which keeps the areas apart:
    /// "ebay_zentrale_status" gives false in IstEbay and true in IstEbayZentrale.
    /// </summary>
    public const string EbayStatus = "ebay_status";

    public const string EbayAngebote = "ebay_angebote";

    public const string EbayAngebot = "ebay_angebot";

    public const string EbayArtikel = "ebay_artikel";

    public const string EbayKategorien = "ebay_kategorien";

    public const string EbayKategorieRegeln = "ebay_kategorie_regeln";

    public const string EbayKatalog = "ebay_katalog";

    public const string EbayNachschlagen = "ebay_nachschlagen";

    public const string EbayPreisvergleich = "ebay_preisvergleich";

    public const string EbayAuftraege = "ebay_auftraege";

    public const string EbayEntwurfAnlegen = "ebay_entwurf_anlegen";

    public const string EbayAendern = "ebay_aendern";

    public const string EbayPruefen = "ebay_pruefen";

    public const string EbayAbgleichen = "ebay_abgleichen";

    public const string EbayZeigen = "ebay_zeigen";

    public const string EbayAuftrag = "ebay_auftrag";

    public const string EbayBildBereitstellen = "ebay_bild_bereitstellen";

    public const string EbayVorlagen = "ebay_vorlagen";

    public const string EbayVorlageSpeichern = "ebay_vorlage_speichern";

    /// <summary>
    /// These seven values are kept out of the Ebay list and out of IstEbay and form their own area,
    /// checked by IstEbayZentrale with exact matches.
    /// </summary>
    public const string EbayZentraleStatus = "ebay_zentrale_status";

    public const string EbayZentraleAbrufen = "ebay_zentrale_abrufen";

    public const string EbayZentraleDatensatz = "ebay_zentrale_datensatz";

    public const string EbayZentraleNachschlagen = "ebay_zentrale_nachschlagen";

    public const string EbayZentraleKatalog = "ebay_zentrale_katalog";

    public const string EbayZentraleAuftrag = "ebay_zentrale_auftrag";

    public const string EbayZentraleAuftraege = "ebay_zentrale_auftraege";

    /// <summary>
    /// The five eigene_felder_ values are matched one by one in IstEigeneFelder, not by prefix, so
    /// a new value here must also be added there.
    /// </summary>
    public const string EigeneFelderLesen = "eigene_felder_lesen";

    public const string EigeneFelderWerteLesen = "eigene_felder_werte_lesen";

    public const string EigeneFelderVorschlagen = "eigene_felder_vorschlagen";

    public const string EigeneFelderWerteVorschlagen = "eigene_felder_werte_vorschlagen";

    public const string EigeneFelderVorschlaege = "eigene_felder_vorschlaege";

    /// <summary>
    /// "eingangsbeleg_oeffnen" does not start with "eingang_", because "eingang" is followed by "s"
    /// rather than "_". IstEingang therefore rejects these four values, and only IstEingangsbeleg
    /// accepts them.
    /// </summary>
    public const string EingangsbelegOeffnen = "eingangsbeleg_oeffnen";

    public const string EingangsbelegWerkzeug = "eingangsbeleg_werkzeug";

    public const string EingangsbelegZahlung = "eingangsbeleg_zahlung";

    public const string EingangsbelegZahlungZurueck = "eingangsbeleg_zahlung_zurueck";

    /// <summary>
    /// IstEinkauf tests only the "einkauf_" prefix, so a new value with that prefix is recognised
    /// there without any change to the predicate.
    /// </summary>
    public const string EinkaufListe = "einkauf_liste";

    public const string EinkaufVorgang = "einkauf_vorgang";

    public const string EinkaufLieferanten = "einkauf_lieferanten";

    public const string EinkaufLieferant = "einkauf_lieferant";

    /// <summary>
    /// The three forderungsanalyse_ values are compared exactly in IstForderungsanalyse, and the
    /// same holds for the kunde_ and mahnwesen_ groups below.
    /// </summary>
    public const string ForderungsanalyseBelege = "forderungsanalyse_belege";

    public const string ForderungsanalyseZeigen = "forderungsanalyse_zeigen";

    public const string ForderungsanalyseSchritt = "forderungsanalyse_schritt";

    public const string KundeVorschlagen = "kunde_vorschlagen";

    public const string KundeAenderungVorschlagen = "kunde_aenderung_vorschlagen";

    public const string KundeVorschlaege = "kunde_vorschlaege";

    public const string MahnwesenVorbereiten = "mahnwesen_vorbereiten";

    public const string MahnwesenPruefungOeffnen = "mahnwesen_pruefung_oeffnen";

    public const string MahnwesenAkteOeffnen = "mahnwesen_akte_oeffnen";

    /// <summary>
    /// This value is in no list of this class and no predicate here returns true for it. The
    /// section names that go with it are the three values in OssBereiche.
    /// </summary>
    public const string OssOeffnen = "oss_oeffnen";

    /// <summary>
    /// ProduktlistenLesen has an "n" before the underscore, while the other three do not.
    /// IstProduktlisten tests the shared prefix "produktliste" without an underscore, so all four
    /// values match.
    /// </summary>
    public const string ProduktlistenLesen = "produktlisten_lesen";

    public const string ProduktlisteLesen = "produktliste_lesen";

    public const string ProduktlisteSpeichern = "produktliste_speichern";

    public const string ProduktlisteZeigen = "produktliste_zeigen";

    /// <summary>
    /// This constant and the five after it, up to ProdukteZeigen, belong to no list and have no
    /// predicate. "kunde_oeffnen" also fails IstKundeVorschlag, which compares exact values.
    /// </summary>
    public const string Status = "status";

    public const string ModulOeffnen = "modul_oeffnen";

    public const string KundeOeffnen = "kunde_oeffnen";

    public const string BelegOeffnen = "beleg_oeffnen";

    public const string BelegEntwurfOeffnen = "beleg_entwurf_oeffnen";

    public const string ProdukteZeigen = "produkte_zeigen";

    /// <summary>
    /// All 29 cms_ values, including the cms_deepsearch_ ones, share the "cms_" prefix that IstCms
    /// tests, so that one check covers the whole Cms list.
    /// </summary>
    public const string CmsStatus = "cms_status";

    public const string CmsProdukte = "cms_produkte";

    public const string CmsImporte = "cms_importe";

    public const string CmsLuecken = "cms_luecken";

    public const string CmsProdukt = "cms_produkt";

    public const string CmsTexte = "cms_texte";

    public const string CmsRecherche = "cms_recherche";

    public const string CmsVorschlaege = "cms_vorschlaege";

    public const string CmsZeigen = "cms_zeigen";

    public const string CmsDeepSearchStatus = "cms_deepsearch_status";

    public const string CmsDeepSearchAuswahl = "cms_deepsearch_auswahl";

    public const string CmsDeepSearchStart = "cms_deepsearch_start";

    public const string CmsDeepSearchFortschritt = "cms_deepsearch_fortschritt";

    public const string CmsDeepSearchErgebnis = "cms_deepsearch_ergebnis";

    public const string CmsDeepSearchLauf = "cms_deepsearch_lauf";

    public const string CmsUebersetzungen = "cms_uebersetzungen";

    public const string CmsHersteller = "cms_hersteller";

    public const string CmsGtin = "cms_gtin";

    public const string CmsPreis = "cms_preis";

    public const string CmsPreisBestand = "cms_preis_bestand";

    public const string CmsAusfuehrungen = "cms_ausfuehrungen";

    public const string CmsAktiv = "cms_aktiv";

    public const string CmsAnlegen = "cms_anlegen";

    public const string CmsVeroeffentlichen = "cms_veroeffentlichen";

    public const string CmsAktivieren = "cms_aktivieren";

    public const string CmsKategorien = "cms_kategorien";

    public const string CmsKategorie = "cms_kategorie";

    public const string CmsKategorieTexte = "cms_kategorie_texte";

    public const string CmsKategorieBild = "cms_kategorie_bild";

    public const string BildStatus = "bild_status";

    public const string BildAuftraege = "bild_auftraege";

    public const string BildProduktbilder = "bild_produktbilder";

    public const string BildBereitstellen = "bild_bereitstellen";

    public const string BildVorschlag = "bild_vorschlag";

    public const string BildVorschlaege = "bild_vorschlaege";

    public const string BildSchritt = "bild_schritt";

    /// <summary>
    /// These three values start with "bild_". IstBild returns true for them and IstEingang returns
    /// false, even though "eingang" appears in their names.
    /// </summary>
    public const string BildEingangOeffnen = "bild_eingang_oeffnen";

    public const string BildEingangStand = "bild_eingang_stand";

    public const string BildEingangSchliessen = "bild_eingang_schliessen";

    /// <summary>
    /// Each of the 15 Eingang values, including the two further down after the limit constants,
    /// begins with "eingang_", which is all that IstEingang tests.
    /// </summary>
    public const string EingangStart = "eingang_start";

    public const string EingangStatus = "eingang_status";

    public const string EingangEntwurf = "eingang_entwurf";

    public const string EingangVorschlag = "eingang_vorschlag";

    public const string EingangAntwort = "eingang_antwort";

    public const string EingangOeffnen = "eingang_oeffnen";

    public const string EingangAbbrechen = "eingang_abbrechen";

    public const string EingangFortsetzen = "eingang_fortsetzen";

    public const string EingangLuecken = "eingang_luecken";

    public const string EingangLueckenVorschlagen = "eingang_luecken_vorschlagen";

    public const string EingangText = "eingang_text";

    public const string EingangMailanhaenge = "eingang_mailanhaenge";

    public const string EingangAntworten = "eingang_antworten";

    /// <summary>
    /// Hoechstzahl je <c>eingang_antworten</c>-Anfrage.
    /// </summary>
    public const int EingangHoechstAntworten = 100;

    public const string EingangAufnehmen = "eingang_aufnehmen";

    public const string EingangUebernehmen = "eingang_uebernehmen";

    /// <summary>
    /// Hoechstzahl je <c>eingang_uebernehmen</c>-Anfrage.
    /// </summary>
    public const int EingangHoechstUebernahmen = 200;

    /// <summary>
    /// ZielOeffnen is in no list and no predicate of this class returns true for it.
    /// </summary>
    public const string ZielOeffnen = "ziel_oeffnen";

    public const string BefundeZeigen = "befunde_zeigen";

    public const string BefundeFortschritt = "befunde_fortschritt";

    /// <summary>
    /// The konten_, datev_ and entwuerfe_ values below are each recognised by a prefix test, not by
    /// comparison with these constants.
    /// </summary>
    public const string KontenPlan = "konten_plan";

    public const string KontenErklaeren = "konten_erklaeren";

    public const string DatevVorpruefung = "datev_vorpruefung";

    public const string EntwuerfeListe = "entwuerfe_liste";

    public const string EntwuerfeLesen = "entwuerfe_lesen";

    public const string EntwuerfeVorbereiten = "entwuerfe_vorbereiten";

    public const string EntwuerfeAendern = "entwuerfe_aendern";

    public const string EntwuerfeVerwerfen = "entwuerfe_verwerfen";

    public const string EntwuerfeZeigen = "entwuerfe_zeigen";

    public const string EmailSchritt = "email_schritt";

    /// <summary>
    /// IstBankabgleich matches the four "bankabgleich_" values by prefix. "bankautopilot_lauf" and
    /// "bankabruf_zeigen" share only "bank" with them, so the three bank areas do not overlap.
    /// </summary>
    public const string BankabgleichZeigen = "bankabgleich_zeigen";

    public const string BankabgleichSchritt = "bankabgleich_schritt";

    public const string BankabgleichEntwurf = "bankabgleich_entwurf";

    public const string BankabgleichAktualisiert = "bankabgleich_aktualisiert";

    public const string BankAutopilotLauf = "bankautopilot_lauf";

    public const string VertraegeLesen = "vertraege_lesen";

    public const string VertraegeVertrag = "vertraege_vertrag";

    public const string VertraegePruefen = "vertraege_pruefen";

    public const string VertraegeEntwurf = "vertraege_entwurf";

    public const string VertraegeVorschlagen = "vertraege_vorschlagen";

    public const string VertraegeVorschlaege = "vertraege_vorschlaege";

    public const string VertraegeZeigen = "vertraege_zeigen";

    /// <summary>
    /// Each list is built once, when the static properties are first initialised, and is exposed
    /// only as IReadOnlyList. The order of entries in a list does not need to match the order of
    /// the comparisons in the predicate.
    /// </summary>
    public static IReadOnlyList<string> Bankabruf { get; } = [BankabrufZeigen];

    /// <summary>
    /// These are the same nine values that IstEditor compares, though in a different order, so
    /// adding an editor command means updating both places.
    /// </summary>
    public static IReadOnlyList<string> Editor { get; } =
    [
        EditorLesen,
        EditorAendern,
        EditorRueckgaengig,
        EditorVariante,
        EditorPruefen,
        EditorFokus,
        EditorOeffnen,
        EditorAusgabe,
        EditorSpeichernAnfragen
    ];

    public static IReadOnlyList<string> Community { get; } =
    [
        CommunityVorschlag,
        CommunityVorschlagStand
    ];

    /// <summary>
    /// This list holds 19 values, exactly the set that IstEbay compares. The ebay_zentrale_ values
    /// live in EbayZentrale instead.
    /// </summary>
    public static IReadOnlyList<string> Ebay { get; } =
    [
        EbayStatus,
        EbayAngebote,
        EbayAngebot,
        EbayArtikel,
        EbayKategorien,
        EbayKategorieRegeln,
        EbayKatalog,
        EbayNachschlagen,
        EbayPreisvergleich,
        EbayAuftraege,
        EbayEntwurfAnlegen,
        EbayAendern,
        EbayPruefen,
        EbayAbgleichen,
        EbayZeigen,
        EbayAuftrag,
        EbayBildBereitstellen,
        EbayVorlagen,
        EbayVorlageSpeichern
    ];

    /// <summary>
    /// This list holds the same seven values that IstEbayZentrale compares.
    /// </summary>
    public static IReadOnlyList<string> EbayZentrale { get; } =
    [
        EbayZentraleStatus,
        EbayZentraleAbrufen,
        EbayZentraleDatensatz,
        EbayZentraleNachschlagen,
        EbayZentraleKatalog,
        EbayZentraleAuftrag,
        EbayZentraleAuftraege
    ];

    public static IReadOnlyList<string> EigeneFelder { get; } =
    [
        EigeneFelderLesen,
        EigeneFelderWerteLesen,
        EigeneFelderVorschlagen,
        EigeneFelderWerteVorschlagen,
        EigeneFelderVorschlaege
    ];

    public static IReadOnlyList<string> Eingangsbeleg { get; } =
    [
        EingangsbelegOeffnen,
        EingangsbelegWerkzeug,
        EingangsbelegZahlung,
        EingangsbelegZahlungZurueck
    ];

    public static IReadOnlyList<string> Einkauf { get; } =
    [
        EinkaufListe,
        EinkaufVorgang,
        EinkaufLieferanten,
        EinkaufLieferant
    ];

    public static IReadOnlyList<string> Forderungsanalyse { get; } =
    [
        ForderungsanalyseBelege,
        ForderungsanalyseZeigen,
        ForderungsanalyseSchritt
    ];

    public static IReadOnlyList<string> KundeVorschlag { get; } =
    [
        KundeVorschlagen,
        KundeAenderungVorschlagen,
        KundeVorschlaege
    ];

    public static IReadOnlyList<string> Mahnwesen { get; } =
    [
        MahnwesenVorbereiten,
        MahnwesenPruefungOeffnen,
        MahnwesenAkteOeffnen
    ];

    /// <summary>
    /// Die OSS-Abschnitte fuer <c>oss_oeffnen</c>.
    /// </summary>
    public static IReadOnlyList<string> OssBereiche { get; } = ["meldung", "umsaetze", "einstellungen"];

    /// <summary>
    /// All four values pass IstProduktlisten, because each begins with "produktliste".
    /// </summary>
    public static IReadOnlyList<string> Produktlisten { get; } =
    [
        ProduktlistenLesen,
        ProduktlisteLesen,
        ProduktlisteSpeichern,
        ProduktlisteZeigen
    ];

    public static IReadOnlyList<string> Cms { get; } =
    [
        CmsStatus,
        CmsProdukte,
        CmsImporte,
        CmsLuecken,
        CmsProdukt,
        CmsTexte,
        CmsRecherche,
        CmsVorschlaege,
        CmsZeigen,
        CmsDeepSearchStatus,
        CmsDeepSearchAuswahl,
        CmsDeepSearchStart,
        CmsDeepSearchFortschritt,
        CmsDeepSearchErgebnis,
        CmsDeepSearchLauf,
        CmsUebersetzungen,
        CmsHersteller,
        CmsGtin,
        CmsPreis,
        CmsPreisBestand,
        CmsAusfuehrungen,
        CmsAktiv,
        CmsAnlegen,
        CmsVeroeffentlichen,
        CmsAktivieren,
        CmsKategorien,
        CmsKategorie,
        CmsKategorieTexte,
        CmsKategorieBild
    ];

    public static IReadOnlyList<string> Bild { get; } =
    [
        BildStatus,
        BildAuftraege,
        BildProduktbilder,
        BildBereitstellen,
        BildVorschlag,
        BildVorschlaege,
        BildSchritt,
        BildEingangOeffnen,
        BildEingangStand,
        BildEingangSchliessen
    ];

    /// <summary>
    /// This list includes EingangAntworten and EingangUebernehmen, whose per-request limits are
    /// EingangHoechstAntworten (100) and EingangHoechstUebernahmen (200).
    /// </summary>
    public static IReadOnlyList<string> Eingang { get; } =
    [
        EingangStart,
        EingangStatus,
        EingangEntwurf,
        EingangVorschlag,
        EingangAntwort,
        EingangOeffnen,
        EingangAbbrechen,
        EingangFortsetzen,
        EingangLuecken,
        EingangLueckenVorschlagen,
        EingangText,
        EingangMailanhaenge,
        EingangAntworten,
        EingangAufnehmen,
        EingangUebernehmen
    ];

    /// <summary>
    /// Each of these short lists has a matching prefix predicate below, such as "befunde_" for
    /// Befunde and "konten_" for Konten.
    /// </summary>
    public static IReadOnlyList<string> Befunde { get; } = [BefundeZeigen, BefundeFortschritt];

    public static IReadOnlyList<string> Konten { get; } = [KontenPlan, KontenErklaeren];

    public static IReadOnlyList<string> Datev { get; } = [DatevVorpruefung];

    public static IReadOnlyList<string> Entwuerfe { get; } =
    [
        EntwuerfeListe,
        EntwuerfeLesen,
        EntwuerfeVorbereiten,
        EntwuerfeAendern,
        EntwuerfeVerwerfen,
        EntwuerfeZeigen
    ];

    public static IReadOnlyList<string> Email { get; } = [EmailSchritt];

    public static IReadOnlyList<string> Bankabgleich { get; } =
    [
        BankabgleichZeigen,
        BankabgleichSchritt,
        BankabgleichEntwurf,
        BankabgleichAktualisiert
    ];

    public static IReadOnlyList<string> BankAutopilot { get; } = [BankAutopilotLauf];

    public static IReadOnlyList<string> Vertraege { get; } =
    [
        VertraegeLesen,
        VertraegeVertrag,
        VertraegePruefen,
        VertraegeEntwurf,
        VertraegeVorschlagen,
        VertraegeVorschlaege,
        VertraegeZeigen
    ];

    /// <summary>
    /// For null, "?." yields null instead of calling StartsWith, and "== true" turns that null into
    /// false, so the call does not throw. Every prefix predicate below uses the same pattern.
    /// </summary>
    public static bool IstBankabruf(string befehl) =>
        befehl?.StartsWith("bankabruf_", StringComparison.Ordinal) == true;

    /// <summary>
    /// The constant pattern "is A or B" compares strings ordinally and is false for null, so it
    /// needs no explicit null check.
    /// </summary>
    public static bool IstEditor(string befehl) =>
        befehl is EditorLesen or EditorFokus or EditorAendern or EditorPruefen or EditorOeffnen or EditorAusgabe or EditorRueckgaengig or EditorVariante or EditorSpeichernAnfragen;

    public static bool IstCommunity(string befehl) =>
        befehl is CommunityVorschlag or CommunityVorschlagStand;

    /// <summary>
    /// An exact comparison is used here because a "ebay_" prefix test would also accept all seven
    /// EbayZentrale values, for example "ebay_zentrale_katalog".
    /// </summary>
    public static bool IstEbay(string befehl) =>
        befehl is EbayStatus or EbayZeigen or EbayAngebote or EbayVorlagen or EbayAngebot or EbayArtikel or EbayKatalog or EbayAendern or EbayPruefen or EbayAuftrag or EbayKategorien or EbayAbgleichen or EbayKategorieRegeln or EbayBildBereitstellen or EbayNachschlagen or EbayPreisvergleich or EbayAuftraege or EbayEntwurfAnlegen or EbayVorlageSpeichern;

    /// <summary>
    /// This predicate compares the same seven values as the EbayZentrale list and no others.
    /// </summary>
    public static bool IstEbayZentrale(string befehl) =>
        befehl is EbayZentraleStatus or EbayZentraleAbrufen or EbayZentraleKatalog or EbayZentraleAuftrag or EbayZentraleDatensatz or EbayZentraleAuftraege or EbayZentraleNachschlagen;

    /// <summary>
    /// String "==" is ordinal and gives false when the argument is null, so this form behaves like
    /// the "is ... or ..." patterns above.
    /// </summary>
    public static bool IstEigeneFelder(string befehl) =>
        befehl == EigeneFelderLesen
        || befehl == EigeneFelderWerteLesen
        || befehl == EigeneFelderVorschlagen
        || befehl == EigeneFelderWerteVorschlagen
        || befehl == EigeneFelderVorschlaege;

    /// <summary>
    /// These values need exact matches of their own, because their "eingangsbeleg_" start does not
    /// pass the "eingang_" test in IstEingang.
    /// </summary>
    public static bool IstEingangsbeleg(string befehl) =>
        befehl == EingangsbelegOeffnen
        || befehl == EingangsbelegWerkzeug
        || befehl == EingangsbelegZahlung
        || befehl == EingangsbelegZahlungZurueck;

    /// <summary>
    /// The predicate accepts any string beginning with "einkauf_", whether or not it appears in the
    /// Einkauf list.
    /// </summary>
    public static bool IstEinkauf(string befehl) =>
        befehl?.StartsWith("einkauf_", StringComparison.Ordinal) == true;

    public static bool IstForderungsanalyse(string befehl) =>
        befehl == ForderungsanalyseBelege || befehl == ForderungsanalyseZeigen || befehl == ForderungsanalyseSchritt;

    public static bool IstKundeVorschlag(string befehl) =>
        befehl == KundeVorschlagen || befehl == KundeAenderungVorschlagen || befehl == KundeVorschlaege;

    public static bool IstMahnwesen(string befehl) =>
        befehl == MahnwesenVorbereiten || befehl == MahnwesenPruefungOeffnen || befehl == MahnwesenAkteOeffnen;

    /// <summary>
    /// The prefix has no trailing underscore. "produktlisten_lesen" and "produktliste_speichern"
    /// both match, but "produkte_zeigen" does not, because its eighth character is "e" rather than
    /// "l".
    /// </summary>
    public static bool IstProduktlisten(string befehl) =>
        befehl?.StartsWith("produktliste", StringComparison.Ordinal) == true;

    public static bool IstCms(string befehl) =>
        befehl?.StartsWith("cms_", StringComparison.Ordinal) == true;

    /// <summary>
    /// This predicate also returns true for the three bild_eingang_ values, which IstEingang
    /// rejects.
    /// </summary>
    public static bool IstBild(string befehl) =>
        befehl?.StartsWith("bild_", StringComparison.Ordinal) == true;

    /// <summary>
    /// This predicate is true for all 15 Eingang values. It is false for "eingangsbeleg_zahlung",
    /// because of the "s", and for "bild_eingang_stand", because that value does not start with
    /// "eingang_".
    /// </summary>
    public static bool IstEingang(string befehl) =>
        befehl?.StartsWith("eingang_", StringComparison.Ordinal) == true;

    public static bool IstBefunde(string befehl) =>
        befehl?.StartsWith("befunde_", StringComparison.Ordinal) == true;

    public static bool IstKonten(string befehl) =>
        befehl?.StartsWith("konten_", StringComparison.Ordinal) == true;

    public static bool IstDatev(string befehl) =>
        befehl?.StartsWith("datev_", StringComparison.Ordinal) == true;

    public static bool IstEntwuerfe(string befehl) =>
        befehl?.StartsWith("entwuerfe_", StringComparison.Ordinal) == true;

    public static bool IstEmail(string befehl) =>
        befehl?.StartsWith("email_", StringComparison.Ordinal) == true;

    /// <summary>
    /// "bankautopilot_lauf" fails this test at its fifth character, so it is recognised only by
    /// IstBankAutopilot.
    /// </summary>
    public static bool IstBankabgleich(string befehl) =>
        befehl?.StartsWith("bankabgleich_", StringComparison.Ordinal) == true;

    public static bool IstBankAutopilot(string befehl) =>
        befehl?.StartsWith("bankautopilot_", StringComparison.Ordinal) == true;

    /// <summary>
    /// Like the other prefix checks, this predicate accepts any string beginning with "vertraege_",
    /// even one that is not in the Vertraege list.
    /// </summary>
    public static bool IstVertraege(string befehl) =>
        befehl?.StartsWith("vertraege_", StringComparison.Ordinal) == true;
}
