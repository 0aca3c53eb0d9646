namespace BribeRio.SharedModels.Befunde;

/// <summary>
/// Der Katalog aller Prüfregeln: je Regel Kennung, Gruppe, Art, Titel, Erklärung
/// und Abhilfe.
/// </summary>
public static class Befundregeln
{
    /// <summary>Sucht eine Regel über ihre Kennung; null, wenn es keine gibt.</summary>
    public static Befundregel? Zu(string kennung)
        => kennung is not null && NachKennung.TryGetValue(kennung, out var registerRegel) ? registerRegel : null;

    /// <summary>Alle Regeln des Katalogs.</summary>
    public static IReadOnlyList<Befundregel> Alle { get; } =
    [
        // ---- Lager -------------------------------------------------------------------

        new("lager.negativ", "lager", "datenfehler",
            "Negativer Bestand am Lagerplatz",
            "Am Lagerplatz steht weniger als nichts. Das entsteht, wenn Ware per Rechnung " +
            "ausgebucht wurde, ohne dass der Zugang gebucht war, oder wenn eine Umbuchung " +
            "doppelt lief. Verfügbarkeit, Nachbestellvorschlag und Lagerwert rechnen dann mit " +
            "einer falschen Zahl.",
            "„Im Lager anzeigen“ öffnet die Bestände des Artikels. Im Lagerjournal " +
            "nachsehen, welche Buchung den Bestand unter null brachte, am Platz zählen und " +
            "korrigieren (Inventur oder Umbuchung)."),

        new("lager.doppelt", "lager", "datenfehler",
            "Doppelte Bestandszeile",
            "Für denselben Artikel am selben Lagerplatz gibt es mehrere Bestandszeilen. Welche " +
            "Zeile eine Buchung trifft, hängt dann vom Zufall ab; Summen und Reservierungen " +
            "stimmen nicht mehr sicher.",
            "„Im Lager anzeigen“ öffnet die Bestände des Artikels. Den Bestand per " +
            "Umbuchung auf eine Zeile zusammenführen; die leere Zeile entfällt."),

        new("lager.ueberreserviert", "lager", "datenfehler",
            "Mehr reserviert als am Lagerplatz",
            "Am Lagerplatz ist mehr Ware reserviert — von Hand oder für Aufträge — als dort " +
            "liegt. Mindestens ein Kunde wartet auf Ware, die es an diesem Platz nicht gibt; " +
            "verfügbar ist weniger als nichts. Meist wurde nach der Zuteilung Bestand " +
            "ausgebucht (Rechnung, Inventur, Umbuchung), ohne die Reservierung anzupassen.",
            "„Im Lager anzeigen“ öffnet die Bestände des Artikels. Den Bestand am Platz " +
            "prüfen und die Reservierungen auf einen anderen Platz umlegen oder freigeben " +
            "(Lager › Reservierungen)."),

        new("lager.unter_mindestbestand", "lager", "vorgang",
            "Unter Mindest- oder Meldebestand",
            "Verfügbar (Bestand abzüglich Reservierungen) ist weniger als der Mindestbestand " +
            "des Lagerplatzes, ohne Mindestbestand weniger als der Meldebestand — dieselbe " +
            "Regel wie „kritisch“ in der Lagerliste. Das ist ein Geschäftsvorgang, kein " +
            "Datenfehler: es ist Zeit nachzubestellen.",
            "Bestellvorschläge prüfen und nachbestellen — oder Mindest- und Meldebestand " +
            "anpassen, wenn der Artikel nicht mehr geführt wird."),

        // ---- Reservierungen ----------------------------------------------------------

        new("reservierung.auftrag_inaktiv", "reservierungen", "datenfehler",
            "Reservierung an einem erledigten Auftrag",
            "Der Auftrag ist storniert, abgeschlossen oder ein Entwurf, hält aber noch Ware " +
            "fest. Diese Menge fehlt anderen Aufträgen und der Verfügbarkeit.",
            "Den Auftrag öffnen und seine Reservierung freigeben (Lager › Reservierungen) — " +
            "er braucht die Ware nicht mehr."),

        new("reservierung.auftrag_fehlt", "reservierungen", "datenfehler",
            "Reservierung ohne Auftrag",
            "Die Reservierung zeigt auf einen Auftrag, den es nicht mehr gibt oder der unter " +
            "dieser Nummer nicht zu finden ist. Die reservierte Menge ist gebunden, ohne dass " +
            "ein Kunde auf sie wartet.",
            "Unter Lager › Reservierungen die Reservierung suchen und freigeben, wenn kein " +
            "Auftrag mehr dazugehört."),

        new("reservierung.berechnet", "reservierungen", "datenfehler",
            "Reservierung an einem berechneten Auftrag",
            "Der Auftrag ist berechnet, die Rechnung hat die Reservierung aber nicht " +
            "verbraucht. Die Ware ist doppelt gebunden: als Verkauf und als Reservierung.",
            "Den Auftrag öffnen: stimmt die Rechnung, die Reservierung freigeben — sonst " +
            "prüfen, ob die Rechnung die richtige Auftragsposition trägt."),

        new("reservierung.geliefert", "reservierungen", "vorgang",
            "Reservierung an einem vollständig gelieferten Auftrag",
            "Der Auftrag ist ganz geliefert. Bis zur Rechnung bleibt die Reservierung bestehen, " +
            "weil ein Lieferschein keinen Bestand abbucht — auffällig ist das nur, wenn die " +
            "Rechnung ausbleibt.",
            "Den Auftrag öffnen und die Rechnung erstellen — sie verbraucht die Reservierung. " +
            "Wird nicht berechnet, die Reservierung freigeben."),

        new("reservierung.ueberhang", "reservierungen", "datenfehler",
            "Mehr zugeteilt als offen",
            "Einem Auftrag ist mehr Ware zugeteilt, als er noch braucht. Der Überhang fehlt " +
            "anderen Aufträgen und der Verfügbarkeit.",
            "Den Auftrag öffnen und die Zuteilung auf die offene Menge verringern (Lager › " +
            "Reservierungen)."),

        new("reservierung.ungedeckt", "reservierungen", "vorgang",
            "Aufträge warten auf Ware",
            "Offene Auftragsmengen dieses Artikels sind nicht durch Bestand gedeckt. Das ist " +
            "ein Geschäftsvorgang, kein Datenfehler: entscheidend ist, ob genug Wareneingang " +
            "unterwegs ist und welche Aufträge zuerst beliefert werden.",
            "Bestellvorschläge und offene Wareneingänge prüfen und entscheiden, welche " +
            "Aufträge zuerst beliefert werden."),

        // ---- Lieferungen -------------------------------------------------------------

        new("lieferung.ohne_rechnung", "lieferungen", "vorgang",
            "Geliefert, aber nicht berechnet",
            "Zum Lieferschein gehört keine gültige Rechnung; Entwürfe, stornierte Rechnungen und " +
            "Proformas zählen nicht. Je älter die Lieferung, desto eher ist die Abrechnung " +
            "vergessen.",
            "Den Lieferschein öffnen und daraus die Rechnung erstellen — oder vermerken, warum " +
            "nicht berechnet wird (etwa Garantie oder Muster)."),

        new("lieferung.teilberechnet", "lieferungen", "vorgang",
            "Weniger berechnet als geliefert",
            "Die Rechnungen des Auftrags berechnen weniger Menge, als geliefert wurde. Prüfbar " +
            "nur, wo die Rechnungspositionen ihre Auftragsposition tragen (seit 26.09.2026).",
            "Den Auftrag öffnen, Lieferungen und Rechnungen vergleichen und die fehlende Menge " +
            "nachberechnen."),

        // ---- Eingangsrechnungen ------------------------------------------------------

        new("eingang.dublette", "eingangsrechnungen", "datenfehler",
            "Mögliche doppelte Eingangsrechnung",
            "Zwei Eingangsbelege gleichen sich nach der Regel, die BribeRio beim Einlesen " +
            "anwendet (Rechnungsnummer, Betrag, Partner, Datum, Dateiname). Doppelt erfasst " +
            "heißt oft doppelt bezahlt oder doppelt als Kosten gebucht.",
            "Im Rechnungseingangsbuch beide Belege vergleichen (Spalte „Prüfung“) und den " +
            "doppelten stornieren, bevor er bezahlt oder gebucht wird."),

        new("eingang.iban_geaendert", "eingangsrechnungen", "vorgang",
            "Bankverbindung des Lieferanten geändert",
            "Eine Eingangsrechnung nennt eine IBAN, die in keiner früheren Rechnung desselben " +
            "Lieferanten vorkam. Das kann ein Bankwechsel sein — geänderte Bankdaten in einer " +
            "Rechnung sind aber auch ein häufiger Betrugsweg. Gemeldet wird nur die erste " +
            "Rechnung mit der neuen IBAN; IBANs erscheinen nur verdeckt.",
            "Vor der Zahlung die neue Bankverbindung beim Lieferanten auf bekanntem Weg " +
            "bestätigen lassen — mit der Telefonnummer aus früheren Unterlagen, nicht aus " +
            "dieser Rechnung."),

        // ---- Zahlungen und Mahnungen -------------------------------------------------

        new("zahlung.widerspruch", "zahlungen", "datenfehler",
            "Zahlstatus widerspricht den Buchungen",
            "Belegliste, Status und erfasste Zahlungen sagen Verschiedenes über den offenen " +
            "Betrag. Solange das nicht geklärt ist, stimmen offene Posten und Mahnlauf nicht.",
            "Die Rechnung öffnen, die erfassten Zahlungen prüfen und Status und Zahlungen in " +
            "Übereinstimmung bringen."),

        new("zahlung.gemahnt_trotz_klaerung", "zahlungen", "vorgang",
            "Gemahnt, obwohl Klärung nötig ist",
            "Die Rechnung wurde schon gemahnt, hat aber einen Klärungsgrund (Teilzahlung, offene " +
            "Korrektur, Guthaben, Reklamationshinweis und Ähnliches). Eine weitere Mahnung kann " +
            "den Kunden verärgern.",
            "Vor der nächsten Mahnung den Klärungsgrund prüfen (Teilzahlung, Korrektur, " +
            "Guthaben) und die Mahnung aussetzen, bis er geklärt ist."),

        new("zahlung.ueberzahlt", "zahlungen", "vorgang",
            "Überzahlt oder überkorrigiert",
            "Auf den Beleg wurde mehr gezahlt oder gutgeschrieben als gefordert. Das Guthaben " +
            "gehört dem Kunden: mit offenen Rechnungen verrechnen oder erstatten.",
            "Das Guthaben mit offenen Rechnungen des Kunden verrechnen oder erstatten."),

        // ---- Artikel -----------------------------------------------------------------

        new("produkt.ek_platzhalter", "produkte", "datenfehler",
            "Einkaufspreis gleich Verkaufspreis",
            "Einkaufs- und Verkaufspreis sind gleich — so trägt der eBay- oder CSV-Import den " +
            "Angebotspreis als Einkaufspreis ein. Spanne, Lagerwert und Nachkalkulation des " +
            "Artikels rechnen dann mit einem falschen Einkaufspreis.",
            "Den Artikel öffnen und den echten Einkaufspreis pflegen, etwa aus der letzten " +
            "Lieferantenrechnung."),

        new("produkt.vk_unter_ek", "produkte", "datenfehler",
            "Verkaufspreis unter Einkaufspreis",
            "Der Verkaufspreis liegt mindestens einen Cent unter dem Einkaufspreis. Jeder " +
            "Verkauf zum Listenpreis ist ein Verlust — oft ein veralteter Verkaufspreis nach " +
            "einer Preiserhöhung des Lieferanten oder ein Tippfehler.",
            "Den Artikel öffnen und Verkaufs- oder Einkaufspreis berichtigen."),

        new("produkt.ohne_vk", "produkte", "datenfehler",
            "Aktiver Artikel ohne Verkaufspreis",
            "Der Artikel ist aktiv, hat aber keinen Verkaufspreis (eine Dienstleistung auch " +
            "keinen Stundenpreis). In Angeboten und Rechnungen steht er ohne Preis und muss " +
            "jedes Mal von Hand bepreist werden.",
            "Den Artikel öffnen und den Verkaufspreis pflegen — oder ihn deaktivieren, wenn er " +
            "nicht mehr verkauft wird."),

        // ---- Kunden ------------------------------------------------------------------

        new("kunde.dublette", "kunden", "datenfehler",
            "Mögliche doppelte Kunden",
            "Mehrere Kundenstammsätze gleichen sich im Namen (ohne Rechtsform, die PLZ " +
            "widerspricht nicht), in der E-Mail-Adresse oder in der USt-IdNr. Doppelte Kunden " +
            "verteilen Umsatz, offene Posten und Mahnungen auf mehrere Konten. Gleicher Name " +
            "allein ist erlaubt — ein zweiter Herr Müller kann ein anderer Mensch sein.",
            "Die Kunden öffnen und vergleichen; ist es derselbe Kunde, zusammenführen — sonst " +
            "unterscheidbar machen (etwa Ort oder Zusatz)."),

        new("kunde.anschrift", "kunden", "datenfehler",
            "Rechnungsanschrift unvollständig",
            "Straße, PLZ oder Ort fehlen im Kundenstamm. Rechnungen an diesen Kunden tragen " +
            "dann keine vollständige Empfängeranschrift, die für eine ordnungsgemäße Rechnung " +
            "vorgeschrieben ist.",
            "Den Kunden öffnen und die Rechnungsanschrift ergänzen."),

        // ---- Belege ------------------------------------------------------------------

        new("beleg.summe", "belege", "datenfehler",
            "Kopfsumme geht nicht auf",
            "Netto plus Umsatzsteuer (plus US-Steuer bei Verkäufen in die USA) ergibt nicht den " +
            "Bruttobetrag im Belegkopf; geduldet sind 2 Cent Rundung. Statistik, offene Posten " +
            "und E-Rechnung rechnen dann mit widersprüchlichen Beträgen.",
            "Den Beleg öffnen, die Summen nachrechnen und ihn korrigieren — eine versendete " +
            "Rechnung per Rechnungskorrektur."),

        new("beleg.ohne_positionen", "belege", "datenfehler",
            "Rechnung ohne Positionen",
            "Die Rechnung hat einen Betrag, aber keine Positionen: Beleg, Statistik und " +
            "Nachkalkulation zeigen nicht, was berechnet wurde. Fehlen die Positionen bei " +
            "mehr als 20 % der Rechnungen, liegt es an der Datenquelle (etwa ältere Cloud-Rechnungen) " +
            "— dann steht eine Datenlücke statt eines Befunds je Rechnung.",
            "Die Rechnung öffnen und prüfen, was berechnet wurde; fehlende Positionen per " +
            "Rechnungskorrektur nachtragen.")
    ];

    /// <summary>Der Zugriffsweg über die Kennung.</summary>
    private static readonly Dictionary<string, Befundregel> NachKennung =
        Alle.ToDictionary(r => r.Kennung, StringComparer.Ordinal);
}
