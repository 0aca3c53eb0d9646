using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Ebay
{
    /// <summary>
    /// Gemeinsame Identität von eBay-Angeboten — die Grundlage
    /// des Abgleichs „was kostet dasselbe Ding anderswo".
    /// </summary>
    public sealed class EbayIdentitaet
    {
        /// <summary>Sicherheit einer exakten Katalog- oder Herstellerangabe.</summary>
        public const int SicherheitExakt = 100;

        /// <summary>Sicherheit eines Modelltreffers, der auch eine Variante sein kann.</summary>
        public const int SicherheitMoeglicheVariante = 71;

        /// <summary>Sicherheit eines Titeltreffers — gleicher Text heißt nicht gleiches Produkt.</summary>
        public const int SicherheitUnsicher = 43;

        // Mindestlängen gegen Zufallstreffer.
        private const int GtinMindestlaenge = 8;
        /// <summary>
        /// Applies to MPN, article number and model after Kompakt, so "A-1" (two characters) is
        /// dropped.
        /// </summary>
        private const int NummerMindestlaenge = 3;

        /// <summary>Kanonischer Schlüssel — das einzig rechnende Feld; die Anzeige ist davon unabhängig.</summary>
        public string Schluessel { get; }
        /// <summary>
        /// The source decides the certainty through Sicherheit and whether the identity counts as
        /// strong through IstStark.
        /// </summary>
        public EbayIdentitaetsQuelle Quelle { get; }

        /// <summary>Lesbare Form der Angabe.</summary>
        public string Anzeige { get; }

        private EbayIdentitaet(string schluessel, EbayIdentitaetsQuelle quelle, string anzeige)
        {
            Schluessel = schluessel;
            Quelle = quelle;
            Anzeige = anzeige;
        }

        /// <summary>
        /// Sicherheit einer Identitätsquelle, in Prozent.
        /// </summary>
        public static int Sicherheit(EbayIdentitaetsQuelle quelle) => quelle switch
        {
            EbayIdentitaetsQuelle.Epid => SicherheitExakt,
            EbayIdentitaetsQuelle.Gtin => SicherheitExakt,
            EbayIdentitaetsQuelle.MarkeMpn => SicherheitExakt,
            EbayIdentitaetsQuelle.Artikelnummer => SicherheitExakt,
            EbayIdentitaetsQuelle.Modell => SicherheitMoeglicheVariante,
            EbayIdentitaetsQuelle.Titel => SicherheitUnsicher,
            _ => 0,
        };

        /// <summary>
        /// ePID, GTIN und Marke mit MPN gelten als starke Identität.
        /// </summary>
        public static bool IstStark(EbayIdentitaetsQuelle quelle) => quelle
            is EbayIdentitaetsQuelle.Epid
            or EbayIdentitaetsQuelle.Gtin
            or EbayIdentitaetsQuelle.MarkeMpn;

        /// <summary>Bestimmt alle Identitäten, die sich aus den Rohdaten ableiten lassen.</summary>
        public static IReadOnlyList<EbayIdentitaet> Bestimme(EbayIdentitaetsRohdaten roh)
        {
            var ergebnis = new List<EbayIdentitaet>();
            // Null raw data gives an empty list; every source below is checked on its own, so one
            // listing can yield up to five identities.
            if (roh == null) return ergebnis;

            var epid = Kompakt(roh.Epid);
            if (epid.Length > 0)
                ergebnis.Add(new EbayIdentitaet(
                    "EPID:" + epid, EbayIdentitaetsQuelle.Epid, "ePID " + roh.Epid.Trim()));

            // Only digits count and leading zeros are dropped, so "0 4006381333931" and
            // "4006381333931" share one key; fewer than eight digits remain after that means no
            // GTIN.
            var gtin = Ziffern(roh.Gtin);
            if (gtin.Length >= GtinMindestlaenge)
                ergebnis.Add(new EbayIdentitaet(
                    "GTIN:" + gtin, EbayIdentitaetsQuelle.Gtin, "GTIN " + roh.Gtin.Trim()));

            var marke = Kompakt(roh.Marke);
            var mpn = Kompakt(roh.Mpn);
            // Brand and MPN are needed together; a lone MPN gives no identity.
            if (marke.Length > 0 && mpn.Length >= NummerMindestlaenge)
                ergebnis.Add(new EbayIdentitaet(
                    "MPN:" + marke + "|" + mpn, EbayIdentitaetsQuelle.MarkeMpn,
                    roh.Marke.Trim() + " " + roh.Mpn.Trim()));

            var artikelnummer = Kompakt(roh.ArtikelNummer);
            // Article numbers alone carry exact certainty but are not counted as strong by
            // IstStark.
            if (artikelnummer.Length >= NummerMindestlaenge)
                ergebnis.Add(new EbayIdentitaet(
                    "NR:" + artikelnummer, EbayIdentitaetsQuelle.Artikelnummer,
                    roh.ArtikelNummer.Trim()));

            var modell = Kompakt(roh.Modell);
            // Model keys need a brand too and use their own "MODELL:" prefix, so they never match
            // an MPN key with the same text.
            if (marke.Length > 0 && modell.Length >= NummerMindestlaenge)
                ergebnis.Add(new EbayIdentitaet(
                    "MODELL:" + marke + "|" + modell, EbayIdentitaetsQuelle.Modell,
                    roh.Marke.Trim() + " " + roh.Modell.Trim()));

            return ergebnis;
        }

        /// <summary>Nur Buchstaben und Ziffern, Großschreibung: „394-344-360" und
        /// „394344360" ergeben denselben Schlüssel.</summary>
        private static string Kompakt(string s) => string.IsNullOrWhiteSpace(s) ? ""
            : new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        /// <summary>
        /// Removing leading zeros means an input of zeros only leaves "", which fails the minimum
        /// length.
        /// </summary>
        private static string Ziffern(string s) => string.IsNullOrWhiteSpace(s) ? ""
            : new string(s.Where(char.IsDigit).ToArray()).TrimStart('0');
    }
}
