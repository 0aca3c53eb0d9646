using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax;

/// <summary>Die Fakten eines Belegs, die für die Prüfung auf fehlende OSS-Erfassung gebraucht werden.</summary>
public sealed class OssBelegPruefling
{
    public int DokumentId { get; init; }
    public string BelegTyp { get; init; } = string.Empty;
    public int Nr { get; init; }
    public DateTime Datum { get; init; }

    /// <summary>ISO-Ländercode des Lieferlands, leer wenn der Beleg gar keinen Code trägt.</summary>
    public string? Lieferland { get; init; }
    public decimal Brutto { get; init; }

    /// <summary>Wie der Beleg zustande kam — nur für die Begründung, entscheidet nichts.</summary>
    public string? Herkunft { get; init; }

    /// <summary>true, wenn dem Beleg überhaupt eine Steuerentscheidung anhängt.</summary>
    public bool HatSteuerentscheidung { get; init; }

    /// <summary>true, wenn zu dieser Steuerentscheidung bereits eine Belegrechnung gespeichert ist.</summary>
    public bool HatBerechnung { get; init; }
}

/// <summary>
/// Findet steuerwirksame Belege mit Lieferland in der EU außerhalb Deutschlands, die noch nicht erfasst sind und denen Steuerentscheidung oder Belegrechnung fehlt.
///
/// Reine Funktion: sie weiß nichts von Datenbank, Mandanten und Zeitzonen. Wer aus den Tabellenzeilen prüft, übergibt die nackten Fakten.
/// </summary>
public static class OssImportLuecke
{
    /// <summary>
    /// Beleg ohne Steuerentscheidung — er wurde nicht über die Belegmaske erstellt.
    /// </summary>
    public const string CodeOhneEntscheidung = "OSS_IMPORT_NO_TAX_DECISION";

    /// <summary>
    /// Steuerentscheidung da, aber keine gespeicherte Belegrechnung.
    /// </summary>
    public const string CodeOhneBerechnung = "OSS_IMPORT_NO_CALCULATION";

    public static IReadOnlyList<OssFehlenderBeleg> Finde(IEnumerable<OssBelegPruefling> belege, IReadOnlySet<string> bereitsErfasst)
    {
        // A null set means nothing is recorded yet, so every matching document is checked.
        var erfasst = bereitsErfasst ?? new HashSet<string>(StringComparer.Ordinal);
        var gefunden = new List<OssFehlenderBeleg>();

        // Null for the document list counts as empty, and null entries are skipped rather than
        // throwing.
        foreach (var beleg in (belege ?? Enumerable.Empty<OssBelegPruefling>()).Where(x => x is not null))
        {
            // Document types that are not tax-relevant are dropped before any other check.
            if (!OssBelegPositionen.IstSteuerwirksam(beleg.BelegTyp))
                continue;
            // The lookup key is the trimmed document type and the number joined by a pipe,
            // compared ordinally, so the set must be built in exactly this form, e.g. "RE|1042".
            if (erfasst.Contains($"{beleg.BelegTyp.Trim()}|{beleg.Nr}"))
                continue;

            // Missing or blank country codes yield length zero and are skipped; only exact
            // two-letter codes go on.
            var lieferland = (beleg.Lieferland ?? string.Empty).Trim();
            if (lieferland.Length != 2)
                continue;
            // The set compares case-insensitively, so "fr" matches; the output still gets the
            // upper-case form.
            if (!EuOhneDeutschland.Contains(lieferland))
                continue;
            // Only documents with both a decision and a stored calculation are treated as
            // complete; a calculation without a decision still reports the missing decision.
            if (beleg.HatSteuerentscheidung && beleg.HatBerechnung)
                continue;

            gefunden.Add(new OssFehlenderBeleg
            {
                DokumentId = beleg.DokumentId,
                BelegTyp = beleg.BelegTyp.Trim(),
                Nr = beleg.Nr,
                Datum = beleg.Datum,
                Lieferland = lieferland.ToUpperInvariant(),
                Brutto = beleg.Brutto,
                Herkunft = beleg.Herkunft,
                Code = beleg.HatSteuerentscheidung ? CodeOhneBerechnung : CodeOhneEntscheidung,
                Grund = beleg.HatSteuerentscheidung
                    ? $"{beleg.BelegTyp} {beleg.Nr} nach {lieferland.ToUpperInvariant()} traegt keine " +
                      "gespeicherte Belegrechnung. Ohne sie gibt es keine Betraege, die gemeldet werden koennten."
                    : $"{beleg.BelegTyp} {beleg.Nr} nach {lieferland.ToUpperInvariant()} traegt keine " +
                      "Steuerentscheidung — er wurde nicht ueber die Belegmaske erstellt, " +
                      (string.IsNullOrWhiteSpace(beleg.Herkunft) ? "" : "sondern ueber \"" + beleg.Herkunft + "\", ") +
                      "und ist deshalb nie im OSS-Verzeichnis gelandet. Bitte pruefen, ob der Umsatz meldepflichtig ist.",
            });
        }

        // Sorted by date, then number, so the result order does not depend on the input order.
        return gefunden.OrderBy(x => x.Datum).ThenBy(x => x.Nr).ToList();
    }

    /// <summary>
    /// Die EU-Ländercodes ohne Deutschland, dazu XI für Nordirland.
    /// </summary>
    private static readonly HashSet<string> EuOhneDeutschland = new(StringComparer.OrdinalIgnoreCase)
    {
        "AT", "BE", "BG", "CY", "CZ", "DK", "EE", "ES", "FI", "FR", "GR", "HR", "HU", "IE",
        "IT", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK", "XI",
    };
}
