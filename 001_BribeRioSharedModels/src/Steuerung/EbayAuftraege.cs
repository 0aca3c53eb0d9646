/*
 * Holds the string values and numeric limits shared by the eBay area and its orders as constants,
 * so every side compares the same spellings. Each class except EbayAenderungsGrenzen pairs its
 * constants with a read-only list (Werte or Alle) that gathers all of them in declaration order,
 * so a received value can be checked by membership. EbayAuftragArt adds two predicates that sort
 * order kinds by whether they may run in automatic mode and whether they need a checked template
 * state. The classes share no state and need no call order.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Gemeinsame Festlegungen für den eBay-Bereich und seine Aufträge. Eine gültige Begründung
/// soll nur gegen die gemeinsame Liste wachsen. Fehlt ein Wert, weist der Regler die Anfrage ab.
/// </summary>
public static class EbayAnsicht
{
    public const string Entwuerfe  = "entwuerfe";
    public const string Bereit     = "bereit";
    public const string Fehler     = "fehler";
    public const string Aktiv      = "aktiv";
    public const string Geplant    = "geplant";
    public const string Beendet    = "beendet";
    public const string Verkauft   = "verkauft";
    public const string Alle       = "alle";

    /// <summary>
    /// The list is named Werte here rather than Alle, since a member named Alle already holds the
    /// view value "alle" and a class cannot have two members with one name. It gathers all eight
    /// constants.
    /// </summary>
    public static IReadOnlyList<string> Werte { get; } =
    [
        Entwuerfe, Bereit, Fehler, Aktiv, Geplant, Beendet, Verkauft, Alle,
    ];
}

/// <summary>
/// The two formats are the only accepted values. Comparisons with == are ordinal, so "Auktion" with
/// a capital letter is not in Alle.
/// </summary>
public static class EbayFormatWert
{
    public const string Festpreis = "festpreis";
    public const string Auktion   = "auktion";

    public static IReadOnlyList<string> Alle { get; } = [Festpreis, Auktion];
}

public static class EbayHinweisWert
{
    /// <summary>
    /// Same text as EbayAnsicht.Fehler, so a bare "fehler" can only be read correctly together with
    /// the list it is checked against.
    /// </summary>
    public const string Fehler = "fehler";
    public const string BestandWeichtAb = "bestand_weicht_ab";
    public const string MitBeobachtern = "mit_beobachtern";
    public const string OhneAufrufe = "ohne_aufrufe";
    public const string OhneArtikel = "ohne_artikel";

    public static IReadOnlyList<string> Alle { get; } =
    [
        Fehler, BestandWeichtAb, MitBeobachtern, OhneAufrufe, OhneArtikel,
    ];
}

/// <summary>
/// Standard is one of the sort keys, so an unset sort should carry "standard" rather than an empty
/// string if it is to pass a check against Alle.
/// </summary>
public static class EbaySortierung
{
    public const string Standard = "standard";
    public const string Titel = "titel";
    public const string Preis = "preis";
    public const string Menge = "menge";
    public const string Bestand = "bestand";
    public const string Beobachter = "beobachter";
    public const string Aufrufe = "aufrufe";
    public const string Status = "status";
    public const string Datum = "datum";

    public static IReadOnlyList<string> Alle { get; } =
    [
        Standard, Titel, Preis, Menge, Bestand, Beobachter, Aufrufe, Status, Datum,
    ];
}

public static class EbayBeschreibungsModus
{
    public const string Keine = "keine";
    public const string Vorschau = "vorschau";
    public const string Voll = "voll";

    public static IReadOnlyList<string> Alle { get; } = [Keine, Vorschau, Voll];
}

/// <summary>Nachschlagelisten zu einem Vorlagenkonto das die Fernsteuerung abrufen darf.</summary>
public static class EbayNachschlagArt
{
    /// <summary>
    /// Richtlinien has the same value as EbayLeerbar.Richtlinien, and Einstellungen has the same
    /// value as EbayZeigenZiel.Einstellungen. Each pair is kept apart only by the class whose list
    /// is consulted.
    /// </summary>
    public const string Richtlinien = "richtlinien";
    public const string ShopKategorien = "shopkategorien";
    public const string Versanddienste = "versanddienste";
    public const string Sicherheitsetiketten = "sicherheitsetiketten";
    public const string Hersteller = "hersteller";
    public const string Einstellungen = "einstellungen";
    public const string Kampagnen = "kampagnen";
    public const string Designs = "designs";

    public static IReadOnlyList<string> Alle { get; } =
    [
        Richtlinien, ShopKategorien, Versanddienste, Sicherheitsetiketten,
        Hersteller, Einstellungen, Kampagnen, Designs,
    ];
}

public static class EbayZeigenZiel
{
    public const string Liste = "liste";
    public const string Angebot = "angebot";
    public const string Editor = "editor";
    public const string Protokoll = "protokoll";
    public const string Einstellungen = "einstellungen";
    public const string Vorlagen = "vorlagen";

    public static IReadOnlyList<string> Alle { get; } =
    [
        Liste, Angebot, Editor, Protokoll, Einstellungen, Vorlagen,
    ];
}

/// <summary>
/// The four reasons cover every value in Alle. An order to end a listing that carries any other
/// text fails a membership check against this list.
/// </summary>
public static class EbayBeendenGrund
{
    public const string NichtVerfuegbar = "nicht_verfuegbar";
    public const string FehlerImAngebot = "fehler_im_angebot";
    public const string VerlorenOderBeschaedigt = "verloren_oder_beschaedigt";
    public const string AndererFehler = "anderer_fehler";

    public static IReadOnlyList<string> Alle { get; } =
    [
        NichtVerfuegbar, FehlerImAngebot, VerlorenOderBeschaedigt, AndererFehler,
    ];
}

/// <summary>Art des Auftrags. Einige Arten dürfen im Automatik-Modus direkt auslaufen.</summary>
public static class EbayAuftragArt
{
    /// <summary>
    /// The predicates below compare with == and pattern matching, both ordinal. So only these exact
    /// lowercase spellings match, and "Einstellen" returns false in both.
    /// </summary>
    public const string Einstellen       = "einstellen";
    public const string Uebertragen      = "uebertragen";
    public const string PreisMenge       = "preis_menge";
    public const string Wiedereinstellen = "wiedereinstellen";
    public const string Beenden          = "beenden";
    public const string Bewerben         = "bewerben";
    public const string Interessenten    = "interessenten";
    public const string EntwurfLoeschen  = "entwurf_loeschen";

    /// <summary>Im Automatik-Modus darf der Auftrag unmittelbar auslaufen.</summary>
    public static bool AutomatikMoeglich(string art) =>
        art == Einstellen || art == Uebertragen || art == PreisMenge || art == Wiedereinstellen;

    /// <summary>Der Auftrag braucht einen geprüften Vorlagenstand.</summary>
    public static bool StandPflicht(string art) =>
        art is Einstellen or Uebertragen or PreisMenge or Wiedereinstellen
            or Beenden or EntwurfLoeschen;


    /// <summary>
    /// Bewerben and Interessenten are in this list but in neither predicate, so both return false
    /// for them. Beenden and EntwurfLoeschen need a checked state, but AutomatikMoeglich rejects
    /// them. Every kind AutomatikMoeglich accepts is also accepted by StandPflicht, e.g.
    /// "preis_menge" gives true in both.
    /// </summary>
    public static IReadOnlyList<string> Alle { get; } =
    [
        Einstellen, Uebertragen, PreisMenge, Wiedereinstellen, Beenden,
        Bewerben, Interessenten, EntwurfLoeschen,
    ];
}

/// <summary>Status im Reglerportal. Das Ebay-Modul führt den Verlauf nach der Website-Regel.</summary>
public static class EbayAuftragStatus
{
    /// <summary>
    /// The six status values include Teilweise next to Erledigt and Fehlgeschlagen, so a status
    /// check must not treat the outcome as only success or failure.
    /// </summary>
    public const string WartetAufFreigabe = "wartet_auf_freigabe";
    public const string Laeuft            = "laeuft";
    public const string Erledigt          = "erledigt";
    public const string Teilweise         = "teilweise";
    public const string Fehlgeschlagen    = "fehlgeschlagen";
    public const string Abgelehnt         = "abgelehnt";

    public static IReadOnlyList<string> Alle { get; } =
    [
        WartetAufFreigabe, Laeuft, Erledigt, Teilweise, Fehlgeschlagen, Abgelehnt,
    ];
}

/// <summary>
/// Field names here are written in camelCase, unlike the snake_case values of the other classes.
/// They must be matched with exactly this spelling, e.g. "shopKategorie2", not "shopkategorie2".
/// </summary>
public static class EbayLeerbar
{
    public const string Kategorie = "kategorie";
    public const string Kategorie2 = "kategorie2";
    public const string ShopKategorie = "shopKategorie";
    public const string ShopKategorie2 = "shopKategorie2";
    public const string Zustand = "zustand";
    public const string Untertitel = "untertitel";
    public const string Zustandsbeschreibung = "zustandsbeschreibung";
    public const string Ean = "ean";
    public const string Marke = "marke";
    public const string Mpn = "mpn";
    public const string Epid = "epid";
    public const string SofortKaufenPreis = "sofortKaufenPreis";
    public const string Mindestpreis = "mindestpreis";
    public const string Preisvorschlag = "preisvorschlag";
    public const string MwSt = "mwSt";
    public const string Versand = "versand";
    public const string Ruecknahme = "ruecknahme";
    public const string Richtlinien = "richtlinien";
    public const string GpsrHersteller = "gpsrHersteller";
    public const string GeplanterStart = "geplanterStart";
    public const string ProduktId = "produktId";

    /// <summary>
    /// Alle gathers all 21 field names. A field outside this list is not among the ones this class
    /// names.
    /// </summary>
    public static IReadOnlyList<string> Alle { get; } =
    [
        Kategorie, Kategorie2, ShopKategorie, ShopKategorie2, Zustand, Untertitel,
        Zustandsbeschreibung, Ean, Marke, Mpn, Epid, SofortKaufenPreis, Mindestpreis,
        Preisvorschlag, MwSt, Versand, Ruecknahme, Richtlinien, GpsrHersteller, GeplanterStart,
        ProduktId,
    ];
}

/// <summary>
/// Grenzen für Änderungen am laufenden Angebot. Der Regler weist Werte ab die darüber hinaus gehen.
/// </summary>
public static class EbayAenderungsGrenzen
{
    /// <summary>
    /// Counts and lengths are int, while money, rate and weight-like bounds are decimal. A check
    /// against a price therefore compares decimal to decimal without rounding through double.
    /// </summary>
    public const int Titel            = 80;
    public const int Untertitel       = 55;
    public const int Sku              = 50;
    public const int Zustandsbeschreibung = 1000;
    public const int Beschreibung     = 200_000;
    public const int Komponente       = 50;
    public const int Bilder           = 24;
    public const int Piktogramme      = 2;
    public const int Hinweise         = 8;
    public const int VerantwortlichePersonen = 5;
    public const int Merkmale         = 45;
    public const int MerkmalWerte     = 30;
    public const int MerkmalName      = 65;
    public const int MerkmalWert      = 65;
    public const int KurzText         = 200;
    public const int Anlass           = 500;
    public const int Nachricht        = 2000;
    public const int AuftragEintraege = 50;
    /// <summary>
    /// MengeHoechst is an int. Quantities above 100000 exceed it, and the underscores are only
    /// digit separators.
    /// </summary>
    public const int MengeHoechst     = 100_000;
    public const decimal PreisHoechst  = 1_000_000m;
    /// <summary>
    /// RabattMin and RabattMax bound one range from both sides, 5 to 80, and AnzeigenrateMin and
    /// AnzeigenrateMax bound another, 2 to 100. A value of 4 is below the first range and 101 is
    /// above the second.
    /// </summary>
    public const decimal RabattMin     = 5m;
    public const decimal RabattMax     = 80m;
    public const decimal AnzeigenrateMin = 2m;
    public const decimal AnzeigenrateMax = 100m;
    /// <summary>
    /// These three int limits and the decimal VersandkostenHoechst belong to the shipping settings.
    /// Versanddienst and Postleitzahl are lengths, not amounts.
    /// </summary>
    public const int  Versanddienst   = 100;
    public const int  Postleitzahl    = 20;
    public const decimal VersandkostenHoechst      = 10_000m;
    public const int Ruecknahmebeschreibung = 5000;
    public const decimal PaketHoechst = 1000m;
    public const int KontaktAdresse = 200;
}
