using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Lager.Regalfoto;

// =====================================================================================
// Regalfotos — Lokalisierung von Beständen am Lagerort
// =====================================================================================
//
// Ein Regalfoto trägt Regal-/Gebäude-Metadaten, eine Bildversion und eine mehrzeilige
// Beschreibung, dazu mindestens eine rechteckige Lagerort-Markierung. Positionsdaten
// liegen ausschließlich auf den Markierungen.
//
// Speichervertrag: ein Aufruf speichert Foto, neu anzulegende Lagerorte und Markierungen
// gemeinsam; idempotent über die VorgangId; Änderungsstand-Prüfung gegen stille
// Überschreibungen.

/// <summary>
/// Regalfoto (Tabelle <c>lager_fotos</c>). <see cref="Id"/> ist der persistente
/// Primärschlüssel und ändert sich beim Überschreiben des Bildes nicht.
/// </summary>
[Table("lager_fotos")]
public sealed class LagerFoto : BaseModel
{
    /// <summary>
    /// With insertion disabled on the key, Postgrest leaves id out of inserts and the database
    /// assigns it. On a new photo not yet saved, Id stays at its default 0.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    /// <summary>Primärer Lagerort.</summary>
    [Column("lager_id")]
    public int? LagerId { get; set; }

    [Column("titel")]
    public string Titel { get; set; } = "";

    [Column("gebaeude")]
    public string? Gebaeude { get; set; }

    [Column("regal")]
    public string? Regal { get; set; }

    /// <summary>Mehrzeilige Beschreibung/Notiz.</summary>
    [Column("beschreibung")]
    public string? Beschreibung { get; set; }

    /// <summary>Anzahl Überschreibungen des Bildes (Dateinamen-Versionierung).</summary>
    [Column("bildversion")]
    public int Bildversion { get; set; } = 1;

    [Column("bild_breite")]
    public int BildBreite { get; set; }

    [Column("bild_hoehe")]
    public int BildHoehe { get; set; }

    /// <summary>
    /// As an int, the recorded size cannot exceed int.MaxValue bytes, about 2 GiB.
    /// </summary>
    [Column("groesse_bytes")]
    public int GroesseBytes { get; set; }

    /// <summary>Kleingeschriebenes SHA-256 des Gesamtbildes.</summary>
    [Column("inhalt_sha256")]
    public string InhaltSha256 { get; set; } = "";

    /// <summary>Client-Idempotenz-Schlüssel der Anlage (VorgangId)</summary>
    [Column("anlage_vorgang")]
    public Guid AnlageVorgang { get; set; }

    /// <summary>Vorgang der letzten Änderung</summary>
    [Column("letzter_vorgang")]
    public Guid LetzterVorgang { get; set; }

    /// <summary>Optimistische Nebenläufigkeitsprüfung (Konflikt bei Abweichung)</summary>
    [Column("aenderungsstand")]
    public int Aenderungsstand { get; set; } = 1;

    [Column("erstellt_am")]
    public DateTime ErstelltAm { get; set; }

    [Column("erstellt_von")]
    public Guid? ErstelltVon { get; set; }

    [Column("geaendert_am")]
    public DateTime? GeaendertAm { get; set; }

    [Column("geaendert_von")]
    public Guid? GeaendertVon { get; set; }

    /// <summary>
    /// JsonIgnore keeps this computed value out of the serialized row, so no such column is sent to
    /// the table. A blank title falls back to Regal, then to an empty string: Titel " " with Regal
    /// "R3" shows "R3".
    /// </summary>
    [JsonIgnore]
    public string Anzeige => !string.IsNullOrWhiteSpace(Titel) ? Titel : Regal ?? "";
}

/// <summary>
/// Rechteckige Lagerort-Markierung eines Regalfotos (Tabelle <c>lager_foto_markierungen</c>).
/// Koordinaten und Maße relativ zum Bild. Der Zielort liegt in <see cref="LagerortId"/>.
/// </summary>
[Table("lager_foto_markierungen")]
public sealed class LagerFotoMarkierung : BaseModel
{
    /// <summary>
    /// As with the photo, the database assigns the id on insert.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("lager_foto_id")]
    public int LagerFotoId { get; set; }

    /// <summary>
    /// Not nullable, so a stored marking always names a concrete location. A marking that pointed
    /// to a new location by key must carry that location's id by the time it is saved.
    /// </summary>
    [Column("lagerort_id")]
    public int LagerortId { get; set; }

    /// <summary>Bildversion, gegen die die Koordinaten berechnet wurden.</summary>
    [Column("bildversion")]
    public int Bildversion { get; set; }

    /// <summary>
    /// Position and size are relative to the photo, not absolute. As fractions of a 2000-wide
    /// image, an XRel of 0.25 lies at 500. They belong to the marking's Bildversion, so once the
    /// photo's Bildversion rises they describe an older image.
    /// </summary>
    [Column("x_rel")]
    public double XRel { get; set; }

    [Column("y_rel")]
    public double YRel { get; set; }

    [Column("breite_rel")]
    public double BreiteRel { get; set; }

    [Column("hoehe_rel")]
    public double HoeheRel { get; set; }

    [Column("ebene")]
    public int? Ebene { get; set; }

    [Column("fach")]
    public int? Fach { get; set; }

    [Column("sortierung")]
    public int Sortierung { get; set; }
}

#region Speichervertrag

/// <summary>
/// Erfasstes Regalfoto inkl. aller Markierungen und evtl. neu anzulegender Lagerorte.
/// Ein Aufruf = ein vollständiger Vorgang. Die <see cref="VorgangId"/> ist der stabile
/// Client-Schlüssel für idempotentes Wiederholen nach verlorener Antwort.
/// </summary>
public sealed class RegalfotoSpeicherauftrag
{
    /// <summary>Stabiler Client-Vorgangsschlüssel des Vorgangs.</summary>
    public Guid VorgangId { get; set; }

    /// <summary>Vorhandenes Foto zum Überschreiben des Bildes; null = Neuanlage</summary>
    public int? FotoId { get; set; }

    /// <summary>Erwarteter Änderungsstand des vorhandenen Fotos; bei Neuanlage 0.</summary>
    public int ErwarteterAenderungsstand { get; set; }

    /// <summary>Primärer Lagerort (optional)</summary>
    public int? LagerId { get; set; }

    public string Titel { get; set; } = "";

    public string? Gebaeude { get; set; }

    public string? Regal { get; set; }

    /// <summary>Mehrzeilige Beschreibung/Notiz.</summary>
    public string? Beschreibung { get; set; }

    /// <summary>Komplettbild (JPEG)</summary>
    public byte[]? Bild { get; set; }

    /// <summary>Vorschaubild; optional</summary>
    public byte[]? Vorschau { get; set; }

    public int BildBreite { get; set; }

    public int BildHoehe { get; set; }

    /// <summary>Kleingeschriebenes SHA-256 des Gesamtbildes; muss zu <see cref="Bild"/> passen.</summary>
    public string? InhaltSha256 { get; set; }

    /// <summary>Zusammen mit dem Foto anzulegende Lagerorte.</summary>
    public List<RegalfotoNeuerLagerort> NeueLagerorte { get; set; } = new();

    /// <summary>Rechteckige Lagerort-Markierungen (mindestens eine)</summary>
    public List<RegalfotoMarkierungEingabe> Markierungen { get; set; } = new();
}

/// <summary>Ein mit dem Regalfoto anzulegender Lagerort.</summary>
public sealed class RegalfotoNeuerLagerort
{
    /// <summary>
    /// Eindeutiger Schlüssel innerhalb des Auftrags, unter dem eine
    /// <see cref="RegalfotoMarkierungEingabe"/> auf diesen Lagerort zeigt.
    /// </summary>
    public string Schluessel { get; set; } = "";

    /// <summary>
    /// The location and its history are created in the same save as the photo.
    /// </summary>
    public LagerOrt Ort { get; set; } = new();

    /// <summary>Historie des Lagerplatzes</summary>
    public LagerplatzHistorie Historie { get; set; } = new();
}

/// <summary>
/// Eine rechteckige Lagerort-Markierung. Genau eine Referenz ist zu setzen:
/// <see cref="LagerortId"/> (vorhandener Lagerplatz) oder
/// <see cref="NeuerLagerortSchluessel"/> (Lagerort aus demselben Auftrag).
/// </summary>
public sealed class RegalfotoMarkierungEingabe
{
    /// <summary>Id eines vorhandenen Lagerplatzes</summary>
    public int? LagerortId { get; set; }

    /// <summary>Schlüssel eines in <see cref="RegalfotoSpeicherauftrag.NeueLagerorte"/> genannten Lagerortes</summary>
    public string? NeuerLagerortSchluessel { get; set; }

    /// <summary>
    /// Same relative scale as the stored marking fields.
    /// </summary>
    public double XRel { get; set; }

    public double YRel { get; set; }

    public double BreiteRel { get; set; }

    public double HoeheRel { get; set; }

    public int? Ebene { get; set; }

    public int? Fach { get; set; }

    public int Sortierung { get; set; }
}

/// <summary>Ergebnis des Regalfoto-Speichervorgangs.</summary>
public sealed class RegalfotoSpeicherErgebnis
{
    /// <summary>
    /// IstErfolg counts BereitsGespeichert as success, so a repeated request with the same
    /// VorgangId after a lost reply counts like the first save. Every other status is a failure,
    /// with Grund giving the reason.
    /// </summary>
    public RegalfotoSpeicherStatus Status { get; set; }

    /// <summary>Foto-Id (bei Erfolg; bei Änderungskonflikt das bestehende Foto)</summary>
    public int FotoId { get; set; }

    /// <summary>Änderungsstand des zurückgelieferten Fotos</summary>
    public int Aenderungsstand { get; set; }

    /// <summary>Bildversion des zurückgelieferten Fotos</summary>
    public int Bildversion { get; set; }

    /// <summary>Angelegte Lagerorte</summary>
    public List<LagerOrt> AngelegteLagerorte { get; set; } = new();

    /// <summary>Namen, die die Datenbank doppelt führt — leer, wenn keine Dublette.</summary>
    public List<string> DublettenNamen { get; set; } = new();

    /// <summary>Fachlicher Grund bei Ablehnung</summary>
    public string? Grund { get; set; }

    /// <summary>Gespeichert oder bereits gespeichert.</summary>
    public bool IstErfolg => Status is RegalfotoSpeicherStatus.Gespeichert or RegalfotoSpeicherStatus.BereitsGespeichert;
}

#endregion
