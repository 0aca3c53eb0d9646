/*
 * Defines the fixed catalog of customer metrics offered to the analysis feature. Each entry has a
 * key, a title, an explanation text, a display format, the text shown when there is no value, the
 * rights area needed to see it and optional parameters. The catalog only describes metrics;
 * nothing here computes them. Alle is built once in declaration order and Finde looks an entry up
 * by key. Revenue-based entries share one rules text, and each entry that takes a period gets its
 * own zeitraum parameter from Zeitraum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Katalog aller KI-Kennzahlen zu Kunden mit Erklaertext, Format, Leertext, Rechtebereich und Parametern.
/// </summary>
public static class KundenKennzahlKatalog
{
    /// <summary>
    /// Appended to the explanations of umsatz_netto, umsatz_brutto, umsatz_vorjahresvergleich,
    /// durchschnittlicher_rechnungswert and abc_klasse, so editing it changes the text of all five
    /// at once. The count and date metrics state their own exclusions instead.
    /// </summary>
    private const string UmsatzRegeln =
        "Beruecksichtigt: Rechnungen, Abschlags- und Schlussrechnungen (positiv); " +
        "Gutschriften, Rechnungskorrekturen und Stornorechnungen (mindernd). Stornopaare heben sich auf. " +
        "Entwuerfe zaehlen nicht. Massgeblich ist das Belegdatum.";

    /// <summary>
    /// Returns a new parameter object on every call, so no two metrics share one instance. The
    /// default should be one of the four allowed values, and every entry here passes gesamt.
    /// Entries that set no Parameter, such as umsatz_vorjahresvergleich or offener_betrag, keep
    /// whatever KundenKennzahl defaults to.
    /// </summary>
    private static KundenKennzahlParameter Zeitraum(string standard = "gesamt") => new()
    {
        Name = "zeitraum",
        Beschreibung = "Auswertungszeitraum nach Belegdatum",
        Standardwert = standard,
        ErlaubteWerte = new[] { "gesamt", "letzte_12_monate", "dieses_jahr", "vorjahr" }
    };

    /// <summary>Alle Kennzahlen in fester Reihenfolge.</summary>
    public static IReadOnlyList<KundenKennzahl> Alle { get; } = new[]
    {
        new KundenKennzahl
        {
            // Finde matches on Key, so keys must stay unique regardless of case; Finde returns the
            // first hit. Every Euro metric, and also abc_klasse, needs the Buchhaltung rights
            // area, while counts, dates, letzter_dokumenttyp and aktivitaets_status need Kunden.
            // The document counts show 0 when empty, while the dates, tage_seit_letzter_rechnung,
            // letzter_dokumenttyp and aktivitaets_status show a sentence. Example from the overdue
            // text: a bill with a 14-day Zahlungsziel becomes overdue once 14 days after its
            // Belegdatum have passed, and one with Zahlungsziel 0 is never counted.
            Key = "umsatz_netto", Titel = "Umsatz netto",
            VorschauErklaerung = "Summe des Netto-Umsatzes des Kunden. " + UmsatzRegeln,
            Format = KundenKennzahlFormat.Euro, LeerText = "–",
            Rechte = AnalyseKiRechteBereich.Buchhaltung,
            Parameter = new[] { Zeitraum("gesamt") }
        },
        new KundenKennzahl
        {
            Key = "umsatz_brutto", Titel = "Umsatz brutto",
            VorschauErklaerung = "Summe des Brutto-Umsatzes des Kunden. " + UmsatzRegeln,
            Format = KundenKennzahlFormat.Euro, LeerText = "–",
            Rechte = AnalyseKiRechteBereich.Buchhaltung,
            Parameter = new[] { Zeitraum("gesamt") }
        },
        new KundenKennzahl
        {
            Key = "umsatz_vorjahresvergleich", Titel = "Umsatz Δ Vorjahr",
            VorschauErklaerung = "Netto-Umsatz dieses Jahres minus Netto-Umsatz des Vorjahres. " + UmsatzRegeln,
            Format = KundenKennzahlFormat.Euro, LeerText = "–",
            Rechte = AnalyseKiRechteBereich.Buchhaltung
        },
        new KundenKennzahl
        {
            Key = "anzahl_rechnungen", Titel = "Anzahl Rechnungen",
            VorschauErklaerung = "Anzahl der Belege vom Typ Rechnung (ohne Stornierte, ohne Entwuerfe).",
            Format = KundenKennzahlFormat.Anzahl, LeerText = "0",
            Rechte = AnalyseKiRechteBereich.Kunden,
            Parameter = new[] { Zeitraum("gesamt") }
        },
        new KundenKennzahl
        {
            Key = "anzahl_angebote", Titel = "Anzahl Angebote",
            VorschauErklaerung = "Anzahl der Belege vom Typ Angebot (ohne Stornierte, ohne Entwuerfe).",
            Format = KundenKennzahlFormat.Anzahl, LeerText = "0",
            Rechte = AnalyseKiRechteBereich.Kunden,
            Parameter = new[] { Zeitraum("gesamt") }
        },
        new KundenKennzahl
        {
            Key = "anzahl_auftraege", Titel = "Anzahl Aufträge",
            VorschauErklaerung = "Anzahl der Belege vom Typ Auftrag (ohne Stornierte, ohne Entwuerfe).",
            Format = KundenKennzahlFormat.Anzahl, LeerText = "0",
            Rechte = AnalyseKiRechteBereich.Kunden,
            Parameter = new[] { Zeitraum("gesamt") }
        },
        new KundenKennzahl
        {
            Key = "anzahl_lieferscheine", Titel = "Anzahl Lieferscheine",
            VorschauErklaerung = "Anzahl der Belege vom Typ Lieferschein (ohne Stornierte, ohne Entwuerfe).",
            Format = KundenKennzahlFormat.Anzahl, LeerText = "0",
            Rechte = AnalyseKiRechteBereich.Kunden,
            Parameter = new[] { Zeitraum("gesamt") }
        },
        new KundenKennzahl
        {
            Key = "anzahl_gutschriften", Titel = "Anzahl Gutschriften",
            VorschauErklaerung = "Anzahl der Belege vom Typ Gutschrift oder Rechnungskorrektur (ohne Stornierte, ohne Entwuerfe).",
            Format = KundenKennzahlFormat.Anzahl, LeerText = "0",
            Rechte = AnalyseKiRechteBereich.Kunden,
            Parameter = new[] { Zeitraum("gesamt") }
        },
        new KundenKennzahl
        {
            Key = "offener_betrag", Titel = "Offener Betrag",
            VorschauErklaerung =
                "Summe der offenen Rechnungsbetraege (brutto) ueber Rechnungen, Abschlags- und Schlussrechnungen: " +
                "effektive Forderung (Brutto minus Rechnungskorrekturen) minus Zahlungen; " +
                "Restbetraege innerhalb des Skonto-Spielraums gelten als ausgeglichen. " +
                "Stornierte und Entwuerfe zaehlen nicht.",
            Format = KundenKennzahlFormat.Euro, LeerText = "0,00 €",
            Rechte = AnalyseKiRechteBereich.Buchhaltung
        },
        new KundenKennzahl
        {
            Key = "ueberfaelliger_betrag", Titel = "Überfälliger Betrag",
            VorschauErklaerung =
                "Wie 'Offener Betrag', aber nur Rechnungen, deren Faelligkeit (Belegdatum + Zahlungsziel in Tagen, " +
                "nur wenn Zahlungsziel > 0) ueberschritten ist.",
            Format = KundenKennzahlFormat.Euro, LeerText = "0,00 €",
            Rechte = AnalyseKiRechteBereich.Buchhaltung
        },
        new KundenKennzahl
        {
            Key = "durchschnittlicher_rechnungswert", Titel = "Ø Rechnungswert",
            VorschauErklaerung = "Netto-Umsatz geteilt durch die Anzahl positiver Rechnungsbelege im Zeitraum. " + UmsatzRegeln,
            Format = KundenKennzahlFormat.Euro, LeerText = "–",
            Rechte = AnalyseKiRechteBereich.Buchhaltung,
            Parameter = new[] { Zeitraum("gesamt") }
        },
        new KundenKennzahl
        {
            Key = "letztes_rechnungsdatum", Titel = "Letzte Rechnung",
            VorschauErklaerung = "Belegdatum der neuesten Rechnung/Abschlags-/Schlussrechnung (ohne Stornierte, ohne Entwuerfe).",
            Format = KundenKennzahlFormat.Datum, LeerText = "Keine Rechnung",
            Rechte = AnalyseKiRechteBereich.Kunden
        },
        new KundenKennzahl
        {
            Key = "letztes_dokumentdatum", Titel = "Letztes Dokument",
            VorschauErklaerung = "Belegdatum des neuesten Dokuments beliebigen Typs (ohne Stornierte, ohne Entwuerfe).",
            Format = KundenKennzahlFormat.Datum, LeerText = "Kein Dokument vorhanden",
            Rechte = AnalyseKiRechteBereich.Kunden
        },
        new KundenKennzahl
        {
            Key = "letzter_dokumenttyp", Titel = "Letzter Dokumenttyp",
            VorschauErklaerung = "Typ des neuesten Dokuments (ohne Stornierte, ohne Entwuerfe).",
            Format = KundenKennzahlFormat.Text, LeerText = "Kein Dokument vorhanden",
            Rechte = AnalyseKiRechteBereich.Kunden
        },
        new KundenKennzahl
        {
            Key = "tage_seit_letzter_rechnung", Titel = "Tage seit letzter Rechnung",
            VorschauErklaerung = "Volle Tage zwischen dem Belegdatum der neuesten Rechnung und heute.",
            Format = KundenKennzahlFormat.Anzahl, LeerText = "Keine Rechnung",
            Rechte = AnalyseKiRechteBereich.Kunden
        },
        new KundenKennzahl
        {
            Key = "abc_klasse", Titel = "ABC-Klasse",
            VorschauErklaerung =
                "Pareto-Klassifizierung nach Netto-Umsatz des laufenden Jahres: Kunden, die kumuliert die ersten 80 % des " +
                "Firmenumsatzes tragen = A, bis 95 % = B, Rest = C. Kunden ohne positiven Jahresumsatz erhalten keine Klasse. " + UmsatzRegeln,
            Format = KundenKennzahlFormat.Text, LeerText = "–",
            Rechte = AnalyseKiRechteBereich.Buchhaltung
        },
        new KundenKennzahl
        {
            Key = "aktivitaets_status", Titel = "Aktivitätsstatus",
            VorschauErklaerung =
                "Verloren (> 365 Tage kein Dokument), Inaktiv (> 180 Tage), Neu (erstes Dokument im laufenden Jahr mit Umsatz), " +
                "Reaktiviert (nach > 365 Tagen Pause wieder aktiv innerhalb der letzten 90 Tage), sonst Aktiv. " +
                "Ohne Stornierte und Entwuerfe.",
            Format = KundenKennzahlFormat.Text, LeerText = "Kein Dokument vorhanden",
            Rechte = AnalyseKiRechteBereich.Kunden
        },
    };

    /// <summary>
    /// The lookup ignores case but needs the whole key. Finde("UMSATZ_NETTO") returns the first
    /// entry, while Finde("umsatz"), an unknown key or null return null.
    /// </summary>
    public static KundenKennzahl? Finde(string key)
        => Alle.FirstOrDefault(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase));
}
