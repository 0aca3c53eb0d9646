/*
 * Defines the strings and request shapes of the central eBay contract: job statuses and risk
 * values as constants, each set with an ordered Alle list, access rights chosen by area name, a
 * check that needs both cloud and the configured company, and immutable records for the status,
 * fetch, record, lookup, catalog and job requests.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BribeRio.SharedModels.Steuerung;

public static class EbayZentraleAuftragStatus
{
    public const string Wartet = "wartet";
    public const string Laeuft = "laeuft";
    public const string Erledigt = "erledigt";
    public const string Abgelehnt = "abgelehnt";
    public const string Fehlgeschlagen = "fehlgeschlagen";
    public const string Unterbrochen = "unterbrochen";

    /// <summary>
    /// The match is exact and case-sensitive, so only waiting and running count as open and any
    /// other string, including unknown ones, counts as closed.
    /// </summary>
    public static bool Offen(string status) => status is Wartet or Laeuft;

    public static IReadOnlyList<string> Alle { get; } =
    [
        Wartet, Laeuft, Erledigt, Abgelehnt, Fehlgeschlagen, Unterbrochen,
    ];
}

public static class EbayZentraleRisikoWert
{
    public const string Lesen = "lesen";
    public const string Einstellung = "einstellung";
    public const string Geld = "geld";
    public const string Unumkehrbar = "unumkehrbar";
    public const string Oeffentlich = "oeffentlich";
    public const string KaeuferNachricht = "kaeufer_nachricht";
    public const string Serverabgleich = "serverabgleich";

    /// <summary>
    /// Lists the seven risk values in declaration order, so it must be kept in step when a constant
    /// is added.
    /// </summary>
    public static IReadOnlyList<string> Alle { get; } =
    [
        Lesen, Einstellung, Geld, Unumkehrbar, Oeffentlich, KaeuferNachricht, Serverabgleich,
    ];
}

/// <summary>
/// Rechte und Freigabe der Zentrale. Das Finanzbuch fordert zusätzlich
/// <c>Ebay.ZahlungenVerwalten</c>.
/// </summary>
public static class EbayZentraleZugang
{
    /// <summary>
    /// Freigeschaltet compares against this value, so a null company id never enables access.
    /// </summary>
    public const int FirmaId = 55;
    public const string RechtLesen = "Ebay.View";
    public const string RechtSchreiben = "Ebay.VorlagenBearbeiten";
    public const string RechtZahlungen = "Ebay.ZahlungenVerwalten";
    public const string BereichFinanzen = "finanzen";

    /// <summary>
    /// For example, "finanzen.konten" returns three rights including the payment right, while null
    /// or "finanzenplan" returns only the read and write rights.
    /// </summary>
    public static IReadOnlyList<string> LeseRechte(string? bereich) =>
        IstFinanzen(bereich)
            ? [RechtLesen, RechtSchreiben, RechtZahlungen]
            : [RechtLesen, RechtSchreiben];

    /// <summary>
    /// Freigabeschalter: nur mit Cloud und der konfigurierten Firma.
    /// </summary>
    public static bool Freigeschaltet(bool cloud, int? firmaId) =>
        cloud && firmaId == FirmaId;

    /// <summary>
    /// The area must match exactly or be a dot-separated child, compared ordinally: "finanzen" and
    /// "finanzen.x" match, "finanzenx" and "Finanzen" do not, and null returns false before
    /// StartsWith runs.
    /// </summary>
    public static bool IstFinanzen(string? bereich) =>
        bereich is not null && (bereich == BereichFinanzen || bereich.StartsWith(BereichFinanzen + ".", System.StringComparison.Ordinal));
}

/// <summary>
/// Has no members, so only its type is carried.
/// </summary>
public sealed record EbayZentraleStatusAuftrag;

public sealed record EbayZentraleAbrufenAuftrag
{
    public IReadOnlyList<string> Bereiche { get; init; } = System.Array.Empty<string>();
    public bool NurWennAlt { get; init; }
}

public sealed record EbayZentraleDatensatzAuftrag
{
    public string Bereich { get; init; } = "";
    public string Schluessel { get; init; } = "";
}

public sealed record EbayZentraleNachschlagenAuftrag
{
    public string Art { get; init; } = "";
    /// <summary>Rohe Argumente.</summary>
    public JsonElement? Argumente { get; init; }
}

public sealed record EbayZentraleKatalogAuftrag
{
    public string? Bereich { get; init; }
}

public sealed record EbayZentraleBezug
{
    public string Bereich { get; init; } = "";
    public string Schluessel { get; init; } = "";
    /// <summary>Erkennung des bekannten Standes.</summary>
    public string? Stand { get; init; }
}

public sealed record EbayZentraleAuftragAnfrage
{
    public string AnfrageId { get; init; } = "";
    public string Aktion { get; init; } = "";
    /// <summary>
    /// Nullable, so a missing argument block can be told apart from a JSON null value.
    /// </summary>
    public JsonElement? Argumente { get; init; }
    /// <summary>Vollständiger Auftragskontext.</summary>
    public EbayZentraleBezug? Datensatz { get; init; }
    public string? Anlass { get; init; }
}
