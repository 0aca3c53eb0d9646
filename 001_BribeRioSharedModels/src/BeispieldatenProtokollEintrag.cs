/*
 * Records one changed core-data value per row in the BeispieldatenProtokoll table. Each row holds
 * an entity kind, a record id, a key, the earlier value as text and a timestamp. Unlike the other
 * models in this document, the properties are plain auto-properties with no change notification.
 * The constants give the fixed set of strings written to and compared against the entitaet column.
 * Each string property stays null until it is assigned or loaded from a row.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Eine ausgeführte Initial-Beispieldaten-Maßnahme (für die Rücksetzfunktion).
    /// Pro Zeile landet genau ein veränderter Wert (Merkmal/Produkt/Rolle/…).
    /// </summary>
    [Table("BeispieldatenProtokoll")]
    public class BeispieldatenProtokollEintrag : BaseModel
    {
        /// <summary>
        /// With the false flag the id is left out of inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        /// <summary>Zielentität der Kerndaten (z. B. "FirmaFeld", "Bankverbindung").</summary>
        [Column("entitaet")]
        public string Entitaet { get; set; }

        /// <summary>
        /// Datensatz-ID der geänderten Kerndaten. Für <see cref="EntitaetFirmaFeld"/>
        /// die FirmaFeld-ID, sonst 0 (Single-Record-Tabellen, z. B. BelegeEinstellungen).
        /// </summary>
        [Column("datensatz_id")]
        public int DatensatzId { get; set; }

        /// <summary>Merkmal bei <see cref="EntitaetFirmaFeld"/>, sonst Name des Datensatzes.</summary>
        [Column("schluessel")]
        public string Schluessel { get; set; }

        /// <summary>Wert vor der Ausführung der Maßnahme (leer, wenn neu angelegt).</summary>
        [Column("alt_wert_text")]
        public string AltWertText { get; set; }

        /// <summary>
        /// No default is set here, so an entry that is not assigned before saving carries
        /// default(DateTime).
        /// </summary>
        [Column("angelegt_am")]
        public DateTime AngelegtAm { get; set; }

        /// <summary>
        /// Each constant's value equals its name without the Entitaet prefix, so "FirmaFeld"
        /// belongs to EntitaetFirmaFeld. A new kind of entity needs a new constant that follows the
        /// same pattern.
        /// </summary>
        public const string EntitaetFirmaFeld = "FirmaFeld";
        public const string EntitaetBankverbindung = "Bankverbindung";
        public const string EntitaetWarengruppe = "Warengruppe";
        public const string EntitaetLieferant = "Lieferant";
        public const string EntitaetKunde = "Kunde";
        public const string EntitaetLieferadresse = "Lieferadresse";
        public const string EntitaetProdukt = "Produkt";
        public const string EntitaetProduktBild = "ProduktBild";
        public const string EntitaetBezugsquelle = "Bezugsquelle";
        public const string EntitaetLager = "Lager";
        public const string EntitaetLagerplatz = "Lagerplatz";
        public const string EntitaetBestand = "Bestand";
        public const string EntitaetTextbaustein = "Textbaustein";
        public const string EntitaetBeleg = "Beleg";
        public const string EntitaetZahlung = "Zahlung";
        public const string EntitaetMahnung = "Mahnung";
        public const string EntitaetBelegPdf = "BelegPdf";
        public const string EntitaetEmailOrdner = "EmailOrdner";
        public const string EntitaetEmailVorlage = "EmailVorlage";
        public const string EntitaetVersanddienst = "Versanddienst";
        public const string EntitaetVersandleistung = "Versandleistung";
        public const string EntitaetVerpackung = "Verpackung";
        public const string EntitaetAbsenderprofil = "Absenderprofil";
        public const string EntitaetVersandRegel = "VersandRegel";
        public const string EntitaetVersandvorgabe = "Versandvorgabe";
        public const string EntitaetSkontovorgabe = "Skontovorgabe";
        public const string EntitaetSendung = "Sendung";
        public const string EntitaetEmailKonto = "EmailKonto";
        public const string EntitaetEigenesFeld = "EigenesFeld";
        public const string EntitaetAngebotsausgang = "Angebotsausgang";
        public const string EntitaetBelegkette = "Belegkette";
        public const string EntitaetSendungsverlauf = "Sendungsverlauf";
        public const string EntitaetEinkaufsbestellung = "Einkaufsbestellung";
        public const string EntitaetEingangsbeleg = "Eingangsbeleg";
        public const string EntitaetEingangszahlung = "Eingangszahlung";
        public const string EntitaetEbayAuftrag = "EbayAuftrag";
        public const string EntitaetLagerbewegung = "Lagerbewegung";
        public const string EntitaetAuftragseingang = "Auftragseingang";
        public const string EntitaetDatei = "Datei";
    }
}
