using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Cms.Produktlisten;

/// <summary>
/// Eine Produktliste aus der Cloud (Tabelle cms_produktlisten). Die Auswahl- und
/// Versand-Einstellungen stehen als <see cref="EinstellungenJson"/> gebündelt auf der Zeile statt
/// auf Einzelspalten.
/// </summary>
[Table("cms_produktlisten")]
public class ProduktlisteZeile : BaseModel
{
    /// <summary>
    /// With shouldInsert the Id is set on the client and sent with the insert.
    /// </summary>
    [PrimaryKey("id", shouldInsert: true)]
    public Guid Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("name")]
    public string Name { get; set; } = "";

    [Column("zeitplan_aktiv")]
    public bool ZeitplanAktiv { get; set; }

    /// <summary>Nächster Lauf in UTC.</summary>
    [Column("naechster_lauf_utc")]
    public DateTime? NaechsterLaufUtc { get; set; }

    /// <summary>Der Rechner, der den Lauf gerade hat.</summary>
    [Column("laeuft_bei")]
    public string? LaeuftBei { get; set; }

    [Column("laeuft_seit_utc")]
    public DateTime? LaeuftSeitUtc { get; set; }

    [Column("letzter_lauf_utc")]
    public DateTime? LetzterLaufUtc { get; set; }

    /// <summary>Status des letzten Laufs (Decken in <see cref="ProduktlistenGrenzen"/>).</summary>
    [Column("letzter_status")]
    public string? LetzterStatus { get; set; }

    /// <summary>Auswahl- und Versand-Einstellungen als JSON — Decke 500.000 Zeichen.</summary>
    [Column("einstellungen_json")]
    public string EinstellungenJson { get; set; } = "{}";

    [Column("version")]
    public int Version { get; set; } = 1;

    /// <summary>
    /// This is never written from here; the value comes from the database on read.
    /// </summary>
    [Column("erstellt_am", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public DateTime? ErstelltAm { get; set; }

    [Column("erstellt_von")]
    public string? ErstelltVon { get; set; }

    /// <summary>
    /// Like ErstelltAm, this is only read.
    /// </summary>
    [Column("geaendert_am", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public DateTime? GeaendertAm { get; set; }

    /// <summary>Flache Kopie der Zeile.</summary>
    public ProduktlisteZeile Kopie() => (ProduktlisteZeile)MemberwiseClone();
}

/// <summary>
/// Ein Lauf-Protokoll (Tabelle cms_produktlisten_laeufe): was wann lief, wie viele Produkte und
/// Empfänger es hatte und wie es ausging.
/// </summary>
[Table("cms_produktlisten_laeufe")]
public class ProduktlisteLaufZeile : BaseModel
{
    /// <summary>
    /// As in ProduktlisteZeile, the Id is set on the client and sent with the insert.
    /// </summary>
    [PrimaryKey("id", shouldInsert: true)]
    public Guid Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("liste_id")]
    public Guid ListeId { get; set; }

    /// <summary>Art des Laufs, Standard "von_hand".</summary>
    [Column("art")]
    public string Art { get; set; } = "von_hand";

    [Column("gestartet_am_utc")]
    public DateTime GestartetAmUtc { get; set; }

    [Column("beendet_am_utc")]
    public DateTime? BeendetAmUtc { get; set; }

    [Column("aussendung_id")]
    public long? AussendungId { get; set; }

    [Column("produkte")]
    public int Produkte { get; set; }

    [Column("empfaenger")]
    public int Empfaenger { get; set; }

    [Column("gesendet")]
    public int Gesendet { get; set; }

    [Column("fehler")]
    public int Fehler { get; set; }

    /// <summary>Die erzeugten Dateien — Decke 1.000 Zeichen.</summary>
    [Column("dateien")]
    public string? Dateien { get; set; }

    /// <summary>Meldung zum Lauf — Decke 2.000 Zeichen.</summary>
    [Column("meldung")]
    public string? Meldung { get; set; }

    /// <summary>Wer den Lauf gestartet hat — Decke 200 Zeichen.</summary>
    [Column("wer")]
    public string? Wer { get; set; }

    /// <summary>laeuft / gesendet / teilweise / fehler / uebersprungen (Decke in <see cref="ProduktlistenGrenzen"/>).</summary>
    [Column("status")]
    public string Status { get; set; } = "laeuft";

    /// <summary>Flache Kopie der Zeile.</summary>
    public ProduktlisteLaufZeile Kopie() => (ProduktlisteLaufZeile)MemberwiseClone();
}

/// <summary>Lauf-Status in <see cref="ProduktlisteLaufZeile.Status"/>.</summary>
public static class ProduktlisteLaufStatus
{
    /// <summary>
    /// Alle repeats these literals instead of using the constants, so a new status has to be added
    /// in both places.
    /// </summary>
    public const string Laeuft = "laeuft";
    public const string Gesendet = "gesendet";
    public const string Teilweise = "teilweise";
    public const string Fehler = "fehler";
    public const string Uebersprungen = "uebersprungen";

    /// <summary>Alle gültigen Werte.</summary>
    public static readonly string[] Alle = ["laeuft", "gesendet", "teilweise", "fehler", "uebersprungen"];
}

/// <summary>Eintragsdecken der Produktlisten-Tabellen.</summary>
public static class ProduktlistenGrenzen
{
    /// <summary>
    /// Kurz with this cap keeps the first 120 characters of a 130-character name.
    /// </summary>
    public const int Name = 120;
    public const int Wer = 200;
    public const int Dateien = 1_000;
    public const int Meldung = 2_000;
    /// <summary>
    /// The longest status, "uebersprungen", has 13 characters.
    /// </summary>
    public const int Status = 20;
    public const int EinstellungenJson = 500_000;

    /// <summary>Schneidet auf die Decke (<c>null</c> bleibt <c>null</c>): die Grenze trifft früher als die Spalte.</summary>
    public static string? Kurz(string? text, int laenge) => text?.Length > laenge ? text[..laenge] : text;
}

/// <summary>
/// Die Produktlisten-Tabellen fehlen in der Zieldatenbank: die Migration 368 ist nicht angewendet.
/// </summary>
public sealed class ProduktlistenNichtEingerichtetException(Exception? innen = null)
    : Exception("Die Tabellen der Produktlisten fehlen (Migration 368).", innen);
