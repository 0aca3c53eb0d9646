/*
 * Holds a purchase form's entered values as plain mutable properties, with a list of item
 * positions and two lists of labelled text blocks. Every string starts empty and every list starts
 * as a new empty list, so a fresh instance has no null strings or lists until a caller assigns
 * one.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels;

/// <summary>
/// Schnappschuss des Ankaufsformulars: alle Eingabefelder werden festgehalten,
/// damit der Beleg zu einem späteren Zeitpunkt der Formular-Ansicht entspricht.
/// </summary>
public class AnkaufsformularSnapshot
{
    public string AnkaufsformularNr { get; set; } = "";
    /// <summary>
    /// Defaults to the local clock time when the object is built, so a snapshot whose date is never
    /// set carries its creation moment.
    /// </summary>
    public DateTime AnkaufsformularDatum { get; set; } = DateTime.Now;
    /// <summary>
    /// Accent colour as a hex string; it keeps this default unless a caller overwrites it.
    /// </summary>
    public string AkzentFarbe { get; set; } = "#EC6608";

    // Verkäufer
    public string VerkNameVorname { get; set; } = "";
    public string VerkStrasse { get; set; } = "";
    public string VerkPlzOrt { get; set; } = "";
    public string VerkLand { get; set; } = "";
    public string VerkTelefon { get; set; } = "";
    public string VerkEmail { get; set; } = "";
    public string VerkFirma { get; set; } = "";
    public string VerkUstId { get; set; } = "";

    // Käufer/Ankaufshändler
    public string KaeuferFirma { get; set; } = "";
    public string KaeuferStrasse { get; set; } = "";
    public string KaeuferPlzOrt { get; set; } = "";
    public string KaeuferLand { get; set; } = "";
    public string KaeuferTelefon { get; set; } = "";
    public string KaeuferEmail { get; set; } = "";
    public string KaeuferUstId { get; set; } = "";

    // Artikel
    public List<AnkaufArtikelSnapshot> Artikel { get; set; } = new();

    // Kaufpreis + Bezahlung
    public bool KaufpreisVonHand { get; set; }
    /// <summary>
    /// The price is kept as text, as digits here and in words below, so this class does no numeric
    /// parsing or checking.
    /// </summary>
    public string PreisZahlen { get; set; } = "";
    public string PreisWorte { get; set; } = "";
    public bool ZahlungUeberweisung { get; set; }
    public string Kontoinhaber { get; set; } = "";
    public string Iban { get; set; } = "";
    public bool ZahlungPaypal { get; set; }
    public string PaypalAdresse { get; set; } = "";

    // Textblöcke der Punkte 5 und 6
    public List<AnkaufTextSnapshot> PunktFuenf { get; set; } = new();
    public List<AnkaufTextSnapshot> PunktSechs { get; set; } = new();

    // Unterschriften
    public string KaeuferOrtDatum { get; set; } = "";
    public string KaeuferNameDruck { get; set; } = "";
    public bool IstGewerblich { get; set; }
    public bool MitKaeuferUnterschrift { get; set; }

    /// <summary>
    /// Starts at 1 on every new instance; nothing in this class changes it.
    /// </summary>
    public int SnapshotVersion { get; set; } = 1;
}

/// <summary>Schnappschuss einer Artikelposition.</summary>
public class AnkaufArtikelSnapshot
{
    public string Hersteller { get; set; } = "";
    public string Bezeichnung { get; set; } = "";
    /// <summary>
    /// The quantity is stored as text like the other item fields, not as a number.
    /// </summary>
    public string Stueckzahl { get; set; } = "";
    public string Zustand { get; set; } = "";
    public string Seriennummer { get; set; } = "";
}

/// <summary>Schnappschuss eines Freitext-Blocks.</summary>
public class AnkaufTextSnapshot
{
    public string Label { get; set; } = "";
    public string Text { get; set; } = "";
}
