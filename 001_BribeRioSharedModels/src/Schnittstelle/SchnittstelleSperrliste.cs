using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Schnittstelle;

/// <summary>
/// Welche Tabellen nicht über die Schnittstelle öffentlich sind (Architektur 3.8.3).
/// Die Spiegelung ist die Funktion; die Sperrliste die Leitplanke: der Synchronizer hält sie als
/// zweite, harte Prüfung neben der Tabellenfreigabe, bevor die Einrichtung verfügt wird.
/// Die Aufstellung ist geprüft (SchnittstelleSperrlisteTest – §12 MetaTest): jede Tabelle der
/// Datenbank ist hier oder als Ausnahme mit Begründung genannt. Neue Tabelle, bewusste Entscheidung.
/// </summary>
public static class SchnittstelleSperrliste
{
    /// <summary>
    /// Gesperrte Tabellen (ohne Schema).
    /// </summary>
    public static IReadOnlyList<string> Tabellen { get; } =
    [
        // Zugänge, Mandanten, Benutzerkonten
        "oo_users", "Firmen_Benutzer", "Lizenzen", "User_Sessions",
        // Geheimnisse
        "eBayAuthTokens", "Email_Konten", "paypal_konten", "carrier",
        // E-Mail-Konten und -Zugänge
        "automanet_konfiguration", "LieferantenPositionen",
        // interne Bezüge
        "partner_verknuepfungen", "PasswortTresor",
        // Archivsicherung
        "archiv_keys",
        // Personaldaten
        "HR_Mitarbeiter",
        // rechtsverbindliche Unterschriften
        "arbeitsberichte", "MV_AuftragArbeitsgaenge", "MV_Reparaturen",
        // die Einrichtung selbst (Schutz vor Selbsteinspiegelung)
        "schnittstelle_zugaenge", "schnittstelle_datenbanken", "schnittstelle_freigaben",
        "schnittstelle_wiederholungen", "schnittstelle_protokoll", "schnittstelle_stand",
        // technischer Migrationsverlauf (kein Geschäftsdatum, keine Kennung als Pflicht in diese Datenbank – 4.9)
        "__SqlMigrationsHistory"
    ];

    /// <summary>
    /// Tabellen mit technischem Schlüsselname (Architektur 3.8.3a). Die Richtlinie verlangt für jede Tabelle das
    /// Feld "Id"; diese Tabellen tragen ihren Schlüssel bedeutungstragend unter einem anderen Namen (2.1, 5.3).
    /// Sie gehören NICHT zu den gesperrten Tabellen. Freigabefähig sind sie erst, wenn der Synchronizer für sie eine
    /// feste Versionsspalte kennt; nennen sie dort keine, liegt kein schützenswertes Feld vor (3.8.5), dann brauchen
    /// sie auch nicht freigegeben zu werden. Begründung je Tabelle: der Schlüssel verweist auf eine Schwestertabelle,
    /// unterscheidet konkurrierende Sätze, trennt Vorgangsarten oder benennt einen fachlich vorgegebenen Bezeichner.
    /// Die Aufstellung ist so erschöpfend geprüft wie SchnittstelleSperrliste.Tabellen.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Ausnahmen { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["auftrag_reservierung_protokoll"] = "positions_schluessel ist ein technischer Schlüssel der Auftragsposition",
            ["auftrag_reservierungen"] = "positions_schluessel ist ein technischer Schlüssel der Auftragsposition",
            ["BeispieldatenProtokoll"] = "schluessel benennt einen angelegten Beispieldatensatz",
            ["beleg_anforderungen"] = "entwurf_schluessel ist die Kennung eines Mailentwurfs",
            ["DokumentAutomatisierungLaeufe"] = "PeriodenSchluessel benennt einen Abrechnungszeitraum",
            ["ebay_angebotsvorlagen"] = "name_schluessel ist der vereinheitlichte Name der Vorlage",
            ["ebay_datensaetze"] = "schluessel ist die Kennung eines eBay-Datensatzes",
            ["ebay_hersteller"] = "schluessel ist der vereinheitlichte Herstellername",
            ["ebay_kategorie_gedaechtnis"] = "schluessel ist der Suchbegriff der Kategoriewahl",
            ["eingangbuch_line_kontierung"] = "steuerschluessel ist der Steuerschlüssel der Buchung",
            ["forderungsanalyse_sitzungen"] = "schluessel ist die Kennung der Auswertung",
            ["kontierung_lern_eintrag"] = "steuerschluessel ist der Steuerschlüssel der Buchung",
            ["kontierung_partner_default"] = "steuerschluessel ist der Steuerschlüssel der Buchung",
            ["kontierung_regel"] = "ziel_steuerschluessel ist der Steuerschlüssel der Buchung",
            ["kontierung_semantik_mapping"] = "standard_steuerschluessel ist der Steuerschlüssel der Buchung",
            ["lager_buchungsauftraege"] = "quell_schluessel ist die Vorgangskennung der Buchung",
            ["MV_Historie"] = "erstellungs_schluessel verhindert doppelte Einträge"
        };

    /// <summary>
    /// Built from Tabellen, so an entry added to the list is blocked with no further change. It
    /// must stay declared below Tabellen, because static initializers run in text order and the
    /// list would still be null here. Lookups ignore case, so "OO_Users" is blocked as well.
    /// </summary>
    private static readonly HashSet<string> Gesperrt = new(Tabellen, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sperrlistenprüfung. Maßgeblich sind nur der Schemaname und der echte Tabellenname; das verlangt die
    /// Mandantenspiegelung 3.8.1b, in der die Tabelle in einem eigenen Schema der Mandantendatenbank liegt.
    /// Tabellen desselben Schemas sind umso mehr gesperrt: Ihre Kennung kommt aus datenbankanderen Quellen
    /// und darf nicht durch einen Doppelgänger in dieser Spiegelung ersetzt werden (Angriff 70).
    /// </summary>
    public static bool IstGesperrt(string? schema, string? tabelle)
    {
        // Null counts as empty, and surrounding blanks are removed, so " oo_users " still matches
        // the list.
        var sch = (schema ?? string.Empty).Trim();
        var tab = (tabelle ?? string.Empty).Trim();
        // An empty table name is blocked rather than let through: no name means no decision.
        if (tab.Length == 0)
        {
            return true;
        }
        // The schema only matters for these two system schemas. Any other schema is ignored, so
        // "dbo.oo_users" and "mandant.oo_users" are blocked alike.
        if (sch.Equals("sys", StringComparison.OrdinalIgnoreCase)
            || sch.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The list, the prefix "schnittstelle_" and the prefix "__" each block on their own. The
        // prefixes also cover new setup or migration tables not yet listed. The entries in
        // Ausnahmen are not consulted here and never unblock a table.
        return Gesperrt.Contains(tab)
            || tab.StartsWith("schnittstelle_", StringComparison.OrdinalIgnoreCase)
            || tab.StartsWith("__", StringComparison.Ordinal);
    }
}
