/*
 * Builds JSON payloads for database calls: a stock-maintenance request that carries only changed
 * quantities, and an inventory-closing booking with its correction lines. It also checks the
 * closing response before reading it. Aus compares an input row with its original to set per-field
 * flags, and Json reads those flags to decide which optional keys to write. Erstelle validates ids
 * before building the payload, and LiesErgebnis rejects any response missing a required
 * confirmation.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Inventur;

namespace BribeRio.Database.Lager;

/// <summary>Ein Bestandänderungsauftrag für einen Lagerort.</summary>
public sealed record LagerBestandPflegeauftrag(int Id, int ProduktId, int LagerortId, int? ReserviertMenge, int? BestelltMenge, int? Mindestbestand, int? Maximalbestand)
{
    /// <summary>
    /// These flags decide which quantities Json writes. Aus sets them; a record built directly
    /// leaves them false, so only the identity keys are sent.
    /// </summary>
    public bool ReserviertAendern { get; init; }
    public bool BestelltAendern { get; init; }
    public bool MindestAendern { get; init; }
    public bool MaximalAendern { get; init; }

    public static LagerBestandPflegeauftrag Aus(Lagerbestand eingabe, Lagerbestand? ursprung)
    {
        // With no original every field counts as changed, so all four values are sent. Otherwise
        // only differing values count: 5 against 5 is unchanged, while null against 0 is changed.
        bool Geaendert(Func<Lagerbestand, int?> feld) => ursprung is null || feld(eingabe) != feld(ursprung);
        return new LagerBestandPflegeauftrag(eingabe.Id, eingabe.ProduktId, eingabe.LagerOrtId, eingabe.ReserviertMenge, eingabe.BestelltMenge, eingabe.Mindestbestand, eingabe.Maximalbestand)
        {
            ReserviertAendern = Geaendert(static b => b.ReserviertMenge),
            BestelltAendern = Geaendert(static b => b.BestelltMenge),
            MindestAendern = Geaendert(static b => b.Mindestbestand),
            MaximalAendern = Geaendert(static b => b.Maximalbestand)
        };
    }

    // Nur geänderte Felder werden übertragen.
    internal JObject Json(int firmaId, Guid benutzerId)
    {
        // The identity keys are always written, even when no flag is set.
        var json = new JObject
        {
            ["firma_id"] = firmaId,
            ["benutzer_id"] = benutzerId.ToString("D"),
            ["id"] = Id,
            ["produkt_id"] = ProduktId,
            ["lagerort_id"] = LagerortId
        };
        // A changed field whose new value is null is written as a JSON null. This differs from an
        // absent key, which means the field was not changed.
        if (ReserviertAendern) json["reserviert_menge"] = ReserviertMenge;
        if (BestelltAendern) json["bestellt_menge"] = BestelltMenge;
        if (MindestAendern) json["mindestbestand"] = Mindestbestand;
        if (MaximalAendern) json["maximalbestand"] = Maximalbestand;
        return json;
    }
}

public sealed record LagerBestandPflegeergebnis(int Code, Lagerbestand Zeile);

internal static class InventurBuchungsFormat
{
    internal static JObject Erstelle(InventurBuchungsAuftrag auftrag, int firmaId, Guid userId)
    {
        if (auftrag is null) throw new ArgumentNullException(nameof(auftrag));
        // Ids of zero or below and the empty Guid are rejected before any JSON is built.
        if (firmaId <= 0 || userId == Guid.Empty || auftrag.InventurId <= 0) throw new InvalidOperationException("Für den Inventurabschluss fehlen Firma, Kopf oder Benutzer.");
        // A default ZeitpunktUtc is replaced by the current UTC time. The timestamp is written as
        // round-trip "O" text using invariant culture.
        return new JObject
        {
            ["firma_id"] = firmaId,
            ["inventur_id"] = auftrag.InventurId,
            ["lagerort_id"] = auftrag.LagerortId,
            ["benutzer_id"] = userId.ToString("D"),
            ["benutzer_name"] = auftrag.BenutzerName ?? "",
            ["inventur_nummer"] = auftrag.InventurNummer ?? "",
            ["zeitpunkt"] = (auftrag.ZeitpunktUtc == default ? DateTime.UtcNow : auftrag.ZeitpunktUtc).ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ["korrekturen"] = new JArray(auftrag.Korrekturen.Select(k => new JObject
            {
                ["position_id"] = k.PositionId,
                ["produkt_id"] = k.ProduktId,
                ["soll"] = k.SollMenge,
                ["ist"] = k.IstMenge,
                ["delta"] = k.Differenz,
                ["grund"] = (int)k.Grund,
                ["kommentar"] = k.Kommentar ?? "",
                ["notiz"] = k.BewegungsNotiz(auftrag.InventurNummer),
                ["ek"] = k.EkNetto
            }))
        };
    }

    // Eine explizite "Erfolgreich":true ist nicht gleichbedeutend mit abgeschlossen.
    // Der RPC muss seine interne Atomarität zurückmelden; fehlt eine Angabe, gilt das
    // als nicht bestätigte Buchung.
    internal static InventurBuchungsErgebnis LiesErgebnis(string antwort)
    {
        var json = JObject.Parse(antwort);
        // Value<bool> yields false for a missing key, so any absent flag fails this check. Gebucht
        // must be a JSON array, not just present.
        if (!json.Value<bool>("Erfolgreich") || !json.Value<bool>("WarAtomar") || !json.Value<bool>("KopfAtomarAbgeschlossen") || json["Gebucht"] is not JArray)
            throw new InvalidOperationException("Die Datenbank hat den atomaren Inventurabschluss nicht bestätigt.");
        // Deserialization runs only after every check passes, and a null result is still rejected.
        return JsonConvert.DeserializeObject<InventurBuchungsErgebnis>(antwort) ?? throw new InvalidOperationException("Die Datenbank hat kein Inventurergebnis geliefert.");
    }
}
