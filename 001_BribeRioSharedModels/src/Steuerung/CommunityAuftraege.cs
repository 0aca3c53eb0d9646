using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>Ein Thema, einen Beitrag oder eine Lösung vorschlagen (API 09.11).</summary>
public sealed record CommunityVorschlagAuftrag
{
    /// <summary>Einmalige Nummer aus dem Reglerportal.</summary>
    public string RequestId { get; init; } = "";

    /// <summary><c>CommunityKi.Frage</c>, <c>Tipp</c>, <c>Antwort</c> oder <c>Loesung</c>.</summary>
    public string Art { get; init; } = "";

    /// <summary>Beitragsthema (Antwort, Lösung).</summary>
    public long? ThemaId { get; init; }

    /// <summary>
    /// Required and positive only for Loesung. It must stay null for Frage, Tipp and Antwort.
    /// </summary>
    public long? BeitragId { get; init; }

    /// <summary>Nur bei Fragen und Tipps.</summary>
    public string? Titel { get; init; }

    public string? Text { get; init; }
}

/// <summary>Fragt den Stand mehrerer Vorschläge (API 09.11).</summary>
public sealed record CommunityVorschlagStandAuftrag
{
    /// <summary>
    /// Defaults to an empty list, never null.
    /// </summary>
    public IReadOnlyList<string> RequestIds { get; init; } = Array.Empty<string>();
}

public static class CommunityKi
{
    public const string Frage = "frage";
    public const string Tipp = "tipp";
    public const string Antwort = "antwort";
    public const string Loesung = "loesung";

    public const string FreigabeKlick = "klick";
    public const string FreigabeAutomatik = "automatik";

    public const string Offen = "offen";
    public const string Veroeffentlicht = "veroeffentlicht";
    public const string Verworfen = "verworfen";
    public const string Gesperrt = "gesperrt";
    /// <summary>Die Grenze von 50 offenen Themen ist erreicht.</summary>
    public const string Grenze = "grenze";
    public const string Fehler = "fehler";
    public const string Unbekannt = "unbekannt";

    /// <summary>Auf der Website sind höchstens fünfzig Themen offen (API 09.10).</summary>
    public const int HoechstOffen = 50;

    public const int HoechstRequestId = 100;
    public const int TitelHoechst = 300;
    public const int TextHoechst = 8000;

    public const string BereichPfad = "community/kategorie/ki-austausch";

    public static IReadOnlyList<string> Arten { get; } =
        [Frage, Tipp, Antwort, Loesung];

    public static IReadOnlyList<string> Zustaende { get; } =
        [Offen, Veroeffentlicht, Verworfen, Gesperrt, Grenze, Fehler, Unbekannt];

    /// <summary>Art des Vorschlags als Art des Themas auf der Website.</summary>
    public static string WebsiteArt(string art) => art switch
    {
        Frage  => Frage,
        Tipp   => "anleitung",
        _ => throw new ArgumentException($"„{art}“ eröffnet kein Thema.", nameof(art)),
    };

    /// <summary>
    /// Prüft in der Ausführung (API 09.11) ohne erst die Website zu fragen. Gibt den sichtbaren
    /// Grund zurück, wenn der Vorschlag nicht eintragen kann, sonst <c>null</c>. Der Regler bleibt
    /// entscheidend; diese Prüfung verhindert nur einen Wanderauftrag bei offenkundigen Fehlern.
    /// </summary>
    public static string? Pruefe(CommunityVorschlagAuftrag a)
    {
        // A RequestId made only of whitespace counts as missing. This check runs before all
        // others, so a bad id is reported even when the rest is also wrong.
        if (string.IsNullOrWhiteSpace(a.RequestId) || a.RequestId.Length > HoechstRequestId)
            return $"requestId fehlt oder ist länger als {HoechstRequestId} Zeichen.";

        // A title or text made only of whitespace counts as absent here. A Loesung with a blank
        // title therefore still passes the rule below.
        bool hatText  = !string.IsNullOrWhiteSpace(a.Text);
        bool hatTitel = !string.IsNullOrWhiteSpace(a.Titel);

        // The length limits use the raw string, whitespace included. They apply before the kind is
        // checked, so an unknown Art with an overlong text reports the length first.
        if (a.Text is { Length: > TextHoechst })  return $"Der Text darf höchstens {TextHoechst} Zeichen haben.";
        if (a.Titel is { Length: > TitelHoechst }) return $"Der Titel darf höchstens {TitelHoechst} Zeichen haben.";

        switch (a.Art)
        {
            case Frage:
            case Tipp:
                if (!hatTitel || !hatText) return "Ein Thema braucht Titel und Text.";
                if (a.ThemaId is not null || a.BeitragId is not null)
                    return "Ein neues Thema hat keine Thema- oder Beitrags-Id.";
                return null;

            case Antwort:
                // Zero and negative ids are rejected just like a missing one.
                if (a.ThemaId is null or <= 0) return "Eine Antwort braucht die Id des Themas.";
                if (!hatText) return "Eine Antwort braucht einen Text.";
                if (hatTitel || a.BeitragId is not null) return "Eine Antwort hat keinen Titel und keine Beitrags-Id.";
                return null;

            case Loesung:
                if (a.ThemaId is null or <= 0 || a.BeitragId is null or <= 0)
                    return "Eine Lösung braucht die Id des Themas und des Beitrags.";
                if (hatTitel || hatText) return "Eine Lösung hat keinen Titel und keinen Text.";
                return null;

            default:
                // This message lists the kinds by hand, so keep it in step with Arten when adding
                // a kind.
                return "Als Art sind nur frage, tipp, antwort und loesung möglich.";
        }
    }

    /// <summary>
    /// Wie lange eine entschiedene Antwortdatei im Eingang bleibt, damit der Verlauf des Rückrufs
    /// bestehen bleibt. Der Regler räumt sie nach eigenen Regeln ab.
    /// </summary>
    public static readonly TimeSpan EntschiedenBehalten = TimeSpan.FromHours(2);
}
