/*
 * Immutable records describing a product list's details, its shops and its run history, read and
 * written with Newtonsoft.Json. Properties without a JsonProperty attribute follow the naming of
 * the serializer settings in use, while the three flags are bound to fixed lowercase or snake_case
 * keys.
 */
using Newtonsoft.Json;

namespace BribeRio.SharedModels.Steuerung;

public sealed record ProduktlisteDetail
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public int Version { get; init; }
    public bool ZeitplanAktiv { get; init; }
    public string? Zeitplan { get; init; }
    public DateTime? NaechsterVersandUtc { get; init; }
    public DateTime? LetzterVersandUtc { get; init; }
    public string? LetzterStatus { get; init; }
    public DateTime? GeaendertAm { get; init; }
    /// <summary>
    /// Settings and lists start as empty instances, so a payload that omits them leaves nothing
    /// null to check.
    /// </summary>
    public ProduktlisteKiEinstellungen Einstellungen { get; init; } = new();
    public int EmpfaengerQuellen { get; init; }
    public bool AbsenderGesetzt { get; init; }
    public IReadOnlyList<ProduktlisteKiShop> Shops { get; init; } = Array.Empty<ProduktlisteKiShop>();
    public IReadOnlyList<ProduktlisteKiLauf> Verlauf { get; init; } = Array.Empty<ProduktlisteKiLauf>();
    public ProduktlisteKiVorschau? Vorschau { get; init; }
    /// <summary>
    /// Declared nullable, unlike the lists above, although it also defaults to an empty array.
    /// </summary>
    public IReadOnlyList<string>? Hinweise { get; init; } = Array.Empty<string>();

    /// <summary>
    /// These flags are nullable, so a missing key stays distinguishable from false.
    /// </summary>
    [JsonProperty("angelegt")]
    public bool? Angelegt { get; init; }

    [JsonProperty("wiederholt")]
    public bool? Wiederholt { get; init; }

    [JsonProperty("zeitplan_ausgeschaltet")]
    public bool? ZeitplanAusgeschaltet { get; init; }
}

public sealed record ProduktlisteKiShop(
    [property: JsonProperty("shop_id")] string ShopId,
    string Name
);

public sealed record ProduktlisteKiLauf
{
    public DateTime GestartetAmUtc { get; init; }
    public DateTime? BeendetAmUtc { get; init; }
    public string Art { get; init; } = "";
    public string Status { get; init; } = "";
    /// <summary>
    /// The counters default to zero when the JSON omits them.
    /// </summary>
    public int Produkte { get; init; }
    public int Empfaenger { get; init; }
    public int Gesendet { get; init; }
    public int Fehler { get; init; }
    public string? Meldung { get; init; }
}
