using System;

namespace BribeRio.SharedModels.Schnittstelle;

/// <summary>
/// Die Zustände der Einspielung (Architektur 3.8.10, vierter Nachtrag). Sie bestimmt das Erkennen:
/// das Erkennen ist der Prüfwert (Adresse, Feed, Laden, Pruefsumme, Sicherheit) samt der Versionsnummer, und genau das
/// fordert der Klient auch an, denn der Server verwahrt den Zustand je Versionsnummer. Jeder Zustand trägt seine Fassung:
/// entsteht aus einer neuen Adresse eine neue Aufforderung, läuft sie regulär, oder sie stellt fest,
/// dass die Nummer an eine fremde Adresse ging. Die Bedingung sitzt als Wert im Satz (je Datenbank,
/// Feld UpdateZustand), nicht als Schlüssel: deren Wechsel blockiert die Datenbank bis zum Neustart.
/// Die Fassung ist vom Zustand abgesetzt (aktuell:7), nicht angehängt (aktuell7), weil eine V2.2, die in einer V2.1
/// nachgeschlagen wird, sonst verschluckt würde (Angriff 65).
/// </summary>
public static class SchnittstelleUpdateZustand
{
    /// <summary>
    /// Der Netzstand ist geladen, geprüft und im Fernkanal überprüft.
    /// </summary>
    public const string Aktuell = "aktuell";

    /// <summary>
    /// Neu, noch nichts versucht (Branding leer).
    /// </summary>
    public const string Bereit = "bereit";

    /// <summary>
    /// Ladevorgang läuft (Branding "gestartet").
    /// </summary>
    public const string Gestartet = "gestartet";

    /// <summary>
    /// Ausführbare Datei eingespielt, Programm neu starten (Branding "updated").
    /// </summary>
    public const string Eingespielt = "eingespielt";

    /// <summary>
    /// Vom Nutzer zurückgestellt.
    /// </summary>
    public const string Zurueckgestellt = "zurueckgestellt";

    /// <summary>
    /// Laden angefangen, aber fehlgeschlagen (Branding "laden fehlgeschlagen").
    /// </summary>
    public const string Fehlgeschlagen = "fehlgeschlagen";

    /// <summary>
    /// Prüfsumme fehlt: Laden erlaubt, Einspielung sicherheitsbedingt verweigert.
    /// </summary>
    public const string OhnePruefsumme = "ohne_pruefsumme";

    /// <summary>
    /// Prüfsumme passt nicht: Laden verweigert (Abbruch in allen Stufen).
    /// </summary>
    public const string PruefsummeFalsch = "pruefsumme_falsch";

    /// <summary>
    /// Update-Adresse nicht von der erwarteten Quelle: Prüfsumme verweigert, kein Klick trägt darüber hinweg.
    /// </summary>
    public const string FremdeAdresse = "fremde_adresse";

    /// <summary>
    /// Drei Versuche, Gegenseite nicht erreichbar.
    /// </summary>
    public const string FeedNichtErreichbar = "feed_nicht_erreichbar";

    /// <summary>
    /// Laden letztgültig fehlgeschlagen.
    /// </summary>
    public const string LadenFehlgeschlagen = "laden_fehlgeschlagen";

    /// <summary>
    /// Der Ordnerschutz gilt unter Windows nicht (Meldungstext des Pruefers, kein Erkennen).
    /// </summary>
    public const string OrdnerUngeschuetzt = "ordner_ungeschuetzt";

    /// <summary>
    /// Baut den Wert "code:fassung"; ohne Fassung bleibt er nackt.
    /// </summary>
    public static string Bilde(string code, string? fassung)
    {
        // A null or blank version gives the bare code. Only the version is trimmed, so
        // Bilde("aktuell", " 7 ") gives "aktuell:7".
        return string.IsNullOrWhiteSpace(fassung) ? code : code + ":" + fassung.Trim();
    }

    /// <summary>
    /// Zerlegt einen gespeicherten Wert; ohne Fassung ist sie leer.
    /// </summary>
    public static (string Code, string? Fassung) Lies(string? text)
    {
        // A null or blank value reads as an empty code with no version, never as a known state.
        if (string.IsNullOrWhiteSpace(text))
        {
            return (string.Empty, null);
        }
        var trim = text!.Trim();
        // The split is at the first colon, so a version with colons stays whole: "aktuell:2.1:x"
        // gives ("aktuell", "2.1:x"). The parts are not trimmed again, and a trailing colon gives
        // an empty version rather than null.
        var p = trim.IndexOf(':');
        return p < 0 ? (trim, null) : (trim[..p], trim[(p + 1)..]);
    }
}
