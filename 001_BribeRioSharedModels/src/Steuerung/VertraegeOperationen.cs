/*
 * Defines the records that carry a language model's contract proposals and the constants that name
 * their operations, fields, permissions and limits. A VertraegeVorschlagenAuftrag holds a request
 * id and a list of VertragKiOperation items. Each item's Art string selects an operation, and only
 * some of the item's nullable properties apply to it. VertraegeZeigenAuftrag describes a read-only
 * view, and VertraegeVorschlaegeAuftrag selects prepared proposals by id. VertraegeKi collects the
 * names as constants and groups them into lists, ordinal sets and ordinal code maps, so a value
 * that differs only in case does not match.
 */
using System.Text.Json;

namespace BribeRio.SharedModels.Steuerung;

/// Was das Sprachmodell zu den Verträgen vorschlagen will.
public sealed record VertraegeVorschlagenAuftrag
{
    /// <summary>
    /// Defaults to an empty string, so input without this property gives "" rather than null.
    /// </summary>
    public string RequestId { get; init; } = "";

    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check when the
    /// property is absent.
    /// </summary>
    public IReadOnlyList<VertragKiOperation> Operationen { get; init; }
        = Array.Empty<VertragKiOperation>();
}

/// Ein Vorschlag eines Sprachmodells für eine einzelne Operation.
public sealed record VertragKiOperation
{
    /// <c>anlegen</c> | <c>aendern</c> | <c>neuer_preis</c> | <c>kuendigen</c> |
    /// <c>kuendigung_zuruecknehmen</c> | <c>zuordnen</c> | <c>zuordnung_aufheben</c> |
    /// <c>erledigt</c> | <c>archivieren</c> | <c>zurueckholen</c> | <c>zurueckziehen</c>.
    public string Art { get; init; } = "";

    /// <summary>
    /// The remaining properties are all nullable, so an operation can leave out whatever its Art
    /// does not use; nothing in this record checks which ones are set.
    /// </summary>
    public int? VertragId { get; init; }

    /// <summary>
    /// VertraegeKi.MitVersion lists the seven operations whose proposals carry a version: aendern,
    /// neuer_preis, kuendigen, kuendigung_zuruecknehmen, erledigt, archivieren and zurueckholen.
    /// Anlegen, zuordnen, zuordnung_aufheben and zurueckziehen are not in it.
    /// </summary>
    public int? Version { get; init; }

    public string? Anlass { get; init; }

    /// Der Wert bleibt als JSON stehen, so wie das Modell ihn geschickt hat.
    public Dictionary<string, JsonElement>? Aenderungen { get; init; }

    public int? AusBelegId { get; init; }

    /// <summary>
    /// Each entry pairs a document id with an optional period, and the period is given as strings.
    /// </summary>
    public IReadOnlyList<VertragKiRechnung>? Rechnungen { get; init; }

    public int? BelegId { get; init; }

    /// <summary>
    /// Von, Bis, Ab, GekuendigtAm and GekuendigtZum are plain strings, and this record does no date
    /// parsing or format check on them.
    /// </summary>
    public string? Von { get; init; }

    public string? Bis { get; init; }

    public string? Ab { get; init; }

    /// <summary>
    /// Nullable, so an absent amount stays distinct from an amount of zero.
    /// </summary>
    public decimal? Betrag { get; init; }

    public string? GekuendigtAm { get; init; }

    public string? GekuendigtZum { get; init; }

    public string? Hinweis { get; init; }

    public string? VorschlagId { get; init; }
}

/// Eine Rechnung zu einer Vertragsoperation.
public sealed record VertragKiRechnung
{
    /// <summary>
    /// Not nullable, so a missing id deserializes to 0 rather than null.
    /// </summary>
    public int BelegId { get; init; }

    public string? Von { get; init; }

    public string? Bis { get; init; }
}

/// Was eine Aufstellung der Verträge zeigen soll: <c>vertraege_zeigen</c>, nur lesend.
public sealed record VertraegeZeigenAuftrag
{
    /// <c>vertraege</c>, <c>zahlungsplan</c> oder <c>pruefen</c>.
    public string? Ansicht { get; init; }

    public int? VertragId { get; init; }
}

/// Welche vorbereiteten Änderungen der Nutzer sehen will.
public sealed record VertraegeVorschlaegeAuftrag
{
    public IReadOnlyList<string>? Ids { get; init; }
}

/// <summary>
/// Constants and lookup tables for contract proposals. No member here checks a record against them.
/// </summary>
public static class VertraegeKi
{
    /// <summary>
    /// Operation names in the same spelling and order as the Art comment and the Operationen list.
    /// Changing one of them means changing all three.
    /// </summary>
    public const string Anlegen = "anlegen";
    public const string Aendern = "aendern";
    public const string NeuerPreis = "neuer_preis";
    public const string Kuendigen = "kuendigen";
    public const string KuendigungZuruecknehmen = "kuendigung_zuruecknehmen";
    public const string Zuordnen = "zuordnen";
    public const string ZuordnungAufheben = "zuordnung_aufheben";
    public const string Erledigt = "erledigt";
    public const string Archivieren = "archivieren";
    public const string Zurueckholen = "zurueckholen";
    public const string Zurueckziehen = "zurueckziehen";

    /// <summary>
    /// Snake_case keys of a change set. Felder lists all twenty of them, and PflichtBeimAnlegen
    /// takes four: bezeichnung, lieferant, betrag and erste_faelligkeit.
    /// </summary>
    public const string Bezeichnung = "bezeichnung";
    public const string Art = "art";
    public const string Lieferant = "lieferant";
    public const string LieferantUstId = "lieferant_ustid";
    public const string Vertragsnummer = "vertragsnummer";
    public const string Kundennummer = "kundennummer";
    public const string Kategorie = "kategorie";
    public const string Betrag = "betrag";
    public const string BetragVariabel = "betrag_variabel";
    public const string Steuersatz = "steuersatz";
    public const string IntervallMonate = "intervall_monate";
    public const string ErsteFaelligkeit = "erste_faelligkeit";
    public const string ImVoraus = "im_voraus";
    public const string Dauerrechnung = "dauerrechnung";
    public const string Beginn = "beginn";
    public const string MindestlaufzeitMonate = "mindestlaufzeit_monate";
    public const string VerlaengerungMonate = "verlaengerung_monate";
    public const string KuendigungsfristWert = "kuendigungsfrist_wert";
    public const string KuendigungsfristEinheit = "kuendigungsfrist_einheit";
    public const string Notiz = "notiz";

    /// <summary>
    /// Permission identifiers for reading, changing and creating, kept as plain strings.
    /// </summary>
    public const string RechtLesen = "Belege.View";
    public const string RechtAendern = "Belege.Edit";
    public const string RechtAnlegen = "Belege.Create";

    /// <summary>
    /// Plain numeric limits, which this class defines but does not apply.
    /// </summary>
    public const int HoechstOperationen = 50;
    public const int HoechstOffen = 100;
    public const int HoechstAnlass = 300;
    public const int HoechstRequestId = 100;
    public const int HoechstRechnungenJeAnlage = 60;
    public const int HoechstVertraegeInListe = 200;
    public const int HoechstHinweise = 150;
    public const int HoechstErkannt = 30;

    /// Zeitplan: Monate davor und danach.
    public const int ZeitplanZurueck = 12;
    /// <summary>
    /// Together with ZeitplanZurueck, this spans twelve months back and twelve months ahead.
    /// </summary>
    public const int ZeitplanVoraus = 12;

    /// Operationsarten des Aufrufs.
    public static IReadOnlyList<string> Operationen { get; } =
        new[]
        {
            Anlegen, Aendern, NeuerPreis, Kuendigen, KuendigungZuruecknehmen,
            Zuordnen, ZuordnungAufheben, Erledigt, Archivieren, Zurueckholen, Zurueckziehen,
        };

    /// Operationen, deren Vorschläge eine Version tragen.
    public static IReadOnlySet<string> MitVersion { get; } =
        new HashSet<string>(
            new[] { Aendern, NeuerPreis, Kuendigen, KuendigungZuruecknehmen, Erledigt, Archivieren, Zurueckholen },
            StringComparer.Ordinal);

    /// Felder einer Änderungshülle.
    public static IReadOnlyList<string> Felder { get; } =
        new[]
        {
            Bezeichnung, Art, Lieferant, LieferantUstId, Vertragsnummer, Kundennummer, Kategorie,
            Betrag, BetragVariabel, Steuersatz, IntervallMonate, ErsteFaelligkeit, ImVoraus,
            Dauerrechnung, Beginn, MindestlaufzeitMonate, VerlaengerungMonate,
            KuendigungsfristWert, KuendigungsfristEinheit, Notiz,
        };

    /// Pflichtfelder beim Anlegen: genau diese vier.
    public static IReadOnlyList<string> PflichtBeimAnlegen { get; } =
        new[] { Bezeichnung, Lieferant, Betrag, ErsteFaelligkeit };

    /// Vertragsart als Zahl: 0 sonstiges, 1 software, 2 hosting, 3 telefon, 4 miete,
    /// 5 leasing, 6 versicherung, 7 wartung, 8 energie, 9 beitraege.
    public static IReadOnlyDictionary<string, int> Arten { get; } = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["sonstiges"] = 0,
        ["software"] = 1,
        ["hosting"] = 2,
        ["telefon"] = 3,
        ["miete"] = 4,
        ["leasing"] = 5,
        ["versicherung"] = 6,
        ["wartung"] = 7,
        ["energie"] = 8,
        ["beitraege"] = 9,
    };

    /// Einheiten der Kündigungsfrist.
    public static IReadOnlyDictionary<string, int> FristEinheiten { get; } = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["tage"] = 0,
        ["wochen"] = 1,
        ["monate"] = 2,
    };

    /// Welche Verträge die Aufstellung aufschlüsselt.
    public static IReadOnlyList<string> Filter { get; } =
        new[] { "laufend", "gekuendigt", "beendet", "archiv", "alle" };

    /// Ansichten von `vertraege_zeigen`.
    public static IReadOnlyList<string> Ansichten { get; } = new[] { "vertraege", "zahlungsplan", "pruefen" };

    /// Arten von Hinweisen.
    public static IReadOnlyList<string> HinweisArten { get; } =
        new[]
        {
            "kuendigung_bald", "nach_vertragsende", "doppelte_rechnung", "betrag_gestiegen",
            "rechnung_fehlt", "zahlung_fehlt", "zahlung_ohne_beleg", "zuordnung_moeglich",
        };

    /// Vorschlag-Zustände.
    public static IReadOnlyList<string> Zustaende { get; } =
        new[] { "offen", "uebernommen", "verworfen", "gescheitert", "zurueckgezogen" };

    /// <summary>
    /// Two hours. It is static readonly rather than const because a TimeSpan cannot be a
    /// compile-time constant.
    /// </summary>
    public static readonly TimeSpan EntschiedenBehalten = TimeSpan.FromHours(2);

    /// <summary>
    /// Forty seconds, static readonly for the same reason as the field above.
    /// </summary>
    public static readonly TimeSpan SeiteBereitHoechstens = TimeSpan.FromSeconds(40);
}
