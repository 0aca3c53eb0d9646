namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Codes des Ablaufbefunds. Stabile Klartexte im Stil der Warenkorb-Codes
/// (<see cref="Hinweise.HinweisCodes"/>).
/// </summary>
public static class ForderungsBefundCode
{
    /// <summary>Quelle zugeordnet, PDF aber nicht greifbar.</summary>
    public const string PdfFehlt = "pdf_fehlt";

    /// <summary>PDF ist ein gescanntes Bild ohne Textebene.</summary>
    public const string PdfUnlesbar = "pdf_unlesbar";

    /// <summary>Rechnungsnummer im PDF abweichend vom Beleg.</summary>
    public const string PdfNummerAbweichung = "pdf_nummer_abweichung";

    /// <summary>Brutto im PDF abweichend vom Beleg.</summary>
    public const string PdfBetragAbweichung = "pdf_betrag_abweichung";

    /// <summary>Zahlungsziel im PDF abweichend vom Beleg.</summary>
    public const string PdfZahlungszielAbweichung = "pdf_zahlungsziel_abweichung";

    /// <summary>
    /// This text differs from ForderungsPdfFassung.WeichtAb ("weicht_ab"), so the two values are
    /// not interchangeable.
    /// </summary>
    public const string PdfFassungWeichtAb = "pdf_fassung_weicht_ab";

    public const string PdfFassungUnbelegt = "pdf_fassung_unbelegt";

    /// <summary>Ein festgelegter Suchwert ist im PDF nicht zu finden.</summary>
    public const string PdfFeldNichtErkannt = "pdf_feld_nicht_erkannt";

    /// <summary>Zahlung behauptet, aber kein Zahlungseingang erfasst.</summary>
    public const string ZahlungsbehauptungOhneEingang = "zahlungsbehauptung_ohne_eingang";

    /// <summary>
    /// Differs from ZahlungsbehauptungOhneEingang: here a promise is mentioned, rather than a
    /// payment claimed.
    /// </summary>
    public const string ZahlungszusageErwaehnt = "zahlungszusage_erwaehnt";

    public const string BestellnummerFehlt = "bestellnummer_fehlt";

    /// <summary>Unterschrift / Abnahme / Lieferschein fehlt.</summary>
    public const string LeistungsnachweisFehlt = "leistungsnachweis_fehlt";

    /// <summary>
    /// Codes are compared as exact lower-case strings, so changing a value orphans findings stored
    /// under the old one.
    /// </summary>
    public const string KorrekturErbeten = "korrektur_erbeten";
    public const string Reklamation = "reklamation";
    public const string AnsprechpartnerFalsch = "ansprechpartner_falsch";
    public const string Teilzahlung = "teilzahlung";

    /// <summary>Eine Korrektur ist noch nicht erledigt.</summary>
    public const string KorrekturOffen = "korrektur_offen";

    public const string GuthabenKunde = "guthaben_kunde";
    public const string ZahlstatusWiderspruch = "zahlstatus_widerspruch";
    public const string RegisterLuecke = "register_luecke";
}

/// <summary>
/// Merkmale eines Befunds. Codes sind stabil wie bei
/// <see cref="ForderungsBefundCode"/>.
/// </summary>
public static class ForderungsMerkmal
{
    /// <summary>
    /// Merkmal values are plain lower-case codes and are compared as exact strings.
    /// </summary>
    public const string Datenluecke = "datenluecke";

    public const string Veraltet = "veraltet";
}

/// <summary>
/// Ob das geschriebene PDF inhaltlich derselben Fassung entspricht wie der
/// Beleg.
/// </summary>
public static class ForderungsPdfFassung
{
    /// <summary>
    /// Only Entspricht states that the PDF matches the Beleg. The other four give no such match.
    /// </summary>
    public const string Entspricht = "entspricht";

    public const string WeichtAb = "weicht_ab";

    public const string OhnePruefsumme = "ohne_pruefsumme";

    public const string OhneVersand = "ohne_versand";

    public const string Unbekannt = "unbekannt";
}

/// <summary>
/// Art einer Quelle eines Forderungsbefunds. Wie
/// <see cref="ForderungsSchwere"/> als Code-String.
/// </summary>
public static class ForderungsQuellenart
{
    /// <summary>
    /// "register" and "zahlungen" are separate kinds, and the payment register is "zahlungen".
    /// </summary>
    public const string Beleg = "beleg";

    /// <summary>Das Zahlungs-Register.</summary>
    public const string Zahlungen = "zahlungen";

    /// <summary>
    /// "korrektur" is also the prefix of korrektur_erbeten and korrektur_offen, so match whole
    /// strings, not prefixes.
    /// </summary>
    public const string Korrektur = "korrektur";

    public const string Register = "register";

    public const string Vorbereitung = "vorbereitung";

    public const string Mahnbeleg = "mahnbeleg";

    public const string Pdf = "pdf";

    /// <summary>Eingangsmail.</summary>
    public const string MailEingang = "mail_eingang";

    /// <summary>Ausgangsmail / Versand.</summary>
    public const string MailAusgang = "mail_ausgang";

    /// <summary>Auftragsbeleg verknüpft.</summary>
    public const string Auftrag = "auftrag";

    /// <summary>Lieferschein verknüpft.</summary>
    public const string Lieferschein = "lieferschein";

    /// <summary>Gesprächsnotiz.</summary>
    public const string Gespraech = "gespraech";

    /// <summary>Vom Benutzer eingetragen.</summary>
    public const string Manuell = "manuell";
}

/// <summary>
/// Wo eine Quelle stand, als der Befund gezogen wurde.
/// </summary>
public static class ForderungsQuellenstatus
{
    /// <summary>Die Quelle wurde abgefragt.</summary>
    public const string Geprueft = "geprueft";

    /// <summary>Die Quelle wurde nicht geprüft.</summary>
    public const string NichtGeprueft = "nicht_geprueft";

    /// <summary>Die Quelle war nicht verfügbar.</summary>
    public const string NichtVerfuegbar = "nicht_verfuegbar";

    /// <summary>Die Quelle konnte beim Ziehen nicht ausgewertet werden.</summary>
    public const string Fehlgeschlagen = "fehlgeschlagen";

    /// <summary>Die Sitzung darf die Quelle nicht sehen.</summary>
    public const string KeinRecht = "kein_recht";
}

/// <summary>Ergebnis des Zurückschreibens eines Entwurfs.</summary>
public enum ForderungsSchreibart
{
    /// <summary>
    /// Geschrieben is 0, so a default-initialised result reads as written.
    /// </summary>
    Geschrieben,

    /// <summary>Anderer Entwurf stand schon da — der Aufrufer entscheidet.</summary>
    Konflikt,

    NichtVerfuegbar,
}

/// <summary>
/// Schwere eines Befunds, als Code-String gespeichert.
/// </summary>
public static class ForderungsSchwere
{
    /// <summary>
    /// Stored as text, so string order is alphabetical, not by rank: blocker &lt; hinweis &lt;
    /// klaeren.
    /// </summary>
    public const string Klaeren = "klaeren";

    public const string Blocker = "blocker";

    public const string Hinweis = "hinweis";
}

/// <summary>
/// Quelle eines Mahnungsempfaenger-Kandidaten. Codes sind stabil.
/// </summary>
public static class MahnEmpfaengerQuelle
{
    /// <summary>
    /// email_rechnung and email_erechnung differ by one letter, so check which one is meant.
    /// </summary>
    public const string EmailRechnung = "email_rechnung";

    /// <summary>Standard-E-Mail.</summary>
    public const string Email = "email";

    public const string EmailERechnung = "email_erechnung";

    /// <summary>Zusatz-E-Mail.</summary>
    public const string EmailZusatz = "email_zusatz";

    /// <summary>Ansprechpartner.</summary>
    public const string Ansprechpartner = "ansprechpartner";
}

/// <summary>
/// Ergebnis der Auflösung eines Kandidaten zu einer konkreten Empfaengeradresse.
/// </summary>
public static class MahnEmpfaengerStatus
{
    /// <summary>Genau ein Empfaenger.</summary>
    public const string Eindeutig = "eindeutig";

    /// <summary>Adresse leer.</summary>
    public const string Fehlt = "fehlt";

    /// <summary>Mehrere moegliche Empfaenger.</summary>
    public const string Mehrdeutig = "mehrdeutig";

    /// <summary>Adresse steht, ist aber nicht parsebar.</summary>
    public const string Ungueltig = "ungueltig";
}
