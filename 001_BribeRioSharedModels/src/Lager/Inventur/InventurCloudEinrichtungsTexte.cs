using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Gründe und Texte zur Einrichtung des Cloud-Zugangs zur Inventur.
/// </summary>
public static class InventurCloudEinrichtungsTexte
{
    public const string BindungFehlt = "bindung_fehlt";

    public const string ZuordnungFehlt = "zuordnung_fehlt";

    public const string GeraeteFremd = "geraete_fremd";

    public const string Titel = "Cloud-Zugang zur Inventur";

    /// <summary>Hinweis nach erfolgreicher Einrichtung — anschließend wird der Vorgang wiederholt.</summary>
    public const string Eingerichtet =
        "Der Cloud-Zugang zur Inventur ist eingerichtet. Der Vorgang wird jetzt wiederholt.";

    /// <summary>Hinweis, wenn der Rechner nicht mit briberio.com verbunden ist.</summary>
    public const string KontoNichtVerbunden =
        "Der Cloud-Zugang wurde nicht eingerichtet: Ohne Verbindung zu Ihrem Konto bei briberio.com lässt sich die Firma nicht bestätigen.";

    /// <summary>Ist dieser Grund einrichtbar? Entscheidet, ob gefragt wird.</summary>
    public static bool IstEinrichtbar([NotNullWhen(true)] string? grund)
    {
        // Exact, case-sensitive match against the three constants; null is never einrichtbar,
        // which NotNullWhen(true) relies on.
        return grund == BindungFehlt || grund == ZuordnungFehlt || grund == GeraeteFremd;
    }

    /// <summary>Grund aus einem JSON-Rumpf lesen.</summary>
    public static string? GrundAusJson(string? rumpf)
    {
        // Only bodies starting with "{" after leading whitespace reach the parser, so arrays,
        // plain text and empty replies return null without an exception.
        if (string.IsNullOrWhiteSpace(rumpf) || !rumpf.TrimStart().StartsWith("{", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            using var dokument = JsonDocument.Parse(rumpf);
            // Only a top-level string "grund" counts; a number or JSON null yields null.
            return dokument.RootElement.ValueKind == JsonValueKind.Object
                       && dokument.RootElement.TryGetProperty("grund", out var feld)
                       && feld.ValueKind == JsonValueKind.String
                ? feld.GetString()
                : null;
        }
        catch (JsonException)
        {
            // Malformed JSON yields null; other exception types still propagate.
            return null;
        }
    }

    /// <summary>
    /// Status 403 mit einer Meldung, die "verbunden werden" enthält (ohne Groß-/Kleinschreibung):
    /// Die Firma muss erst mit dem Konto verbunden werden.
    /// </summary>
    public static bool KontoVerbindenNoetig(int status, string? meldung)
    {
        // Both conditions are required: a matching text under another status, or a 403 without it,
        // gives false.
        return status == 403
               && meldung != null
               && meldung.IndexOf("verbunden werden", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Einrichtungsfrage für den einrichtbaren Grund.</summary>
    public static string Frage(string grund)
    {
        // Every grund other than GeraeteFremd, including unknown values, gets the binding
        // question.
        return grund == GeraeteFremd
            ? "Der Cloud-Zugang zur Inventur ist gesperrt: Unter der mobilen Firmennummer dieser Firma sind Geräte ohne Firmenkennung registriert.\n\nJetzt einrichten? Geräte Ihrer Mitarbeiter werden dabei der Firma zugeordnet; fremde Geräte bleiben unberührt."
            : "Der Cloud-Zugang zur Inventur ist für diese Firma noch nicht eingerichtet. Ohne ihn erreichen Zählbögen die Zählgeräte nur von Rechnern mit registrierter Lizenz.\n\nJetzt einrichten? Dabei wird die Firma einmalig mit Ihrem Konto bei briberio.com verbunden.";
    }

    /// <summary>Nutzerlesbare Meldung für die Bindung vor der Einrichtung.</summary>
    public static string BindungGescheitert(string? meldung)
    {
        const string Rumpf = "Die Firma ließ sich nicht mit Ihrem Konto bei briberio.com verbinden.";
        // A blank message leaves only Rumpf; otherwise the trimmed message follows after one
        // space.
        return string.IsNullOrWhiteSpace(meldung) ? Rumpf : $"{Rumpf} {meldung!.Trim()}";
    }

    /// <summary>Nutzerlesbare Meldung bei gescheiterter Einrichtung.</summary>
    public static string Gescheitert(string? meldung)
    {
        const string Rumpf = "Der Cloud-Zugang wurde nicht eingerichtet.";
        return string.IsNullOrWhiteSpace(meldung) ? Rumpf : $"{Rumpf} {meldung!.Trim()}";
    }
}
