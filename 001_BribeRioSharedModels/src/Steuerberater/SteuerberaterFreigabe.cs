using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Steuerberater
{
    /// <summary>
    /// Verzeichnis der Tabellen, in denen der Steuerberater mandantsseitig nachsieht. Zwei
    /// Spalten: die Whitelist des Resolvers (Lesen) und die Vollständigkeitsliste (Geschlossen).
    /// Ein Tabellenname, der in keiner der beiden steht, ist nicht zugeordnet.
    /// </summary>
    public static class SteuerberaterFreigabe
    {
        /// <summary>
        /// Tabellen keeps only the plain REST tables: keys starting with "rpc/" are functions and
        /// are dropped, by an ordinal, case-sensitive prefix test. The values in Lesen name the
        /// area whose grant opens the read. Each must be one of the SteuerberaterBereich values,
        /// because SteuerberaterFreigaben.Erlaubt returns false for anything else. Both
        /// dictionaries compare ordinally, so "dokumente" does not match "Dokumente". A name
        /// belongs in at most one of Lesen and Geschlossen. IstEingeordnet only tells whether it
        /// stands in either.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> Tabellen =>
            Lesen.Where(e => !e.Key.StartsWith("rpc/", StringComparison.Ordinal));

        /// <summary>Eine Tabelle kommt vor als Lesetabelle, als geschlossen, oder nicht vor.</summary>
        public static bool IstEingeordnet(string rest) =>
            Lesen.ContainsKey(rest) || Geschlossen.ContainsKey(rest);

        /// <summary>
        /// Die Whitelist des Resolvers, also welchen REST-Namen er auflöst, und der Bereich,
        /// dessen Freigabe die Lesung öffnet.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Lesen { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Dokumente"] = "belege",
            ["DokumentTextSnapshots"] = "belege",
            ["dokument_links"] = "belege",
            ["eingangbuch"] = "belege",
            ["eingangbuch_EntryLines"] = "belege",
            ["eingangbuch_gutschrift_bezuege"] = "belege",
            ["rpc/berater_mandant_stand"] = "belege",
            ["rpc/berater_partner_lesen"] = "belege",
            ["rpc/berater_druckdaten"] = "belege",
            ["eingangbuch_Zahlungseingaenge"] = "zahlungen",
            ["zahlungsvorgaenge"] = "zahlungen",
            ["zahlungszuordnungen"] = "zahlungen",
            ["rpc/zahlungsledger_unvollstaendig"] = "zahlungen",
            ["bank_transaktionen"] = "bank",
            ["rpc/bwa_kontierungen_lesen"] = "auswertungen",
            ["rpc/fibu_lesen"] = "auswertungen",
            ["anlagegueter"] = "auswertungen",
            ["euer_formularstand"] = "auswertungen",
            ["firma_umsatzsteuerstatus"] = "auswertungen",
            ["firma_wirtschaftsjahr"] = "auswertungen"
        };

        /// <summary>
        /// Der geschlossene Teil des Verzeichnisses mit dem Grund, warum der Berater die
        /// Tabelle nicht liest.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Geschlossen { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Kunden"] = "Notizen, Kontakte, Bankdaten: der Berater bekommt Name, Anschrift und" +
                " USt-IdNr. nur über berater_partner_lesen",
            ["Lieferanten"] = "wie Kunden: nur über berater_partner_lesen",
            ["Firmen"] = "Firmenname und Ort nur über berater_mandant_stand",
            ["Firma_Einstellungen"] = "AppConfig mit Zugangsdaten: Kontenrahmen und Wirtschaftsjahr" +
                " nur über berater_mandant_stand",
            ["Firmen_Benutzer"] = "Mitgliedschaften der Firma (Anmeldung, Rechte) sind nie Sache des" +
                " Beraters",
            ["FirmaRole"] = "Rollen der Firma sind nie Sache des Beraters",
            ["rpc/dokumente_haken_offen"] = "Rechnungen mit Bezahlt-Haken und offenem Rest (Belege" +
                " und Zahlungen zusammen): nur für Mitglieder, im Mandat nicht aufgerufen"
        };
    }
}
