namespace BribeRio.SharedModels.Email;

/// <summary>
/// Ein Problem mit dem Abruf eines Postfachs, aus dem Hinweis am Konto
/// oder aus einem Ordnerfehler.
/// </summary>
public sealed class PostfachAbrufProblem
{
    public int KontoId { get; init; }
    public string Adresse { get; init; } = "";
    public string Grund { get; init; } = "";
    /// <summary>
    /// Art alone decides GarNichtAbgerufen (everything but Teilfehler, Gesperrt included) and
    /// SelbstBehebbar.
    /// </summary>
    public PostfachAbrufArt Art { get; init; }

    /// <summary>Nichts aus dem Postfach geholt — sonst Teilerfolg.</summary>
    public bool GarNichtAbgerufen => Art != PostfachAbrufArt.Teilfehler;

    /// <summary>
    /// Etwas, das der Nutzer selbst beheben kann: ein fehlendes Passwort oder eine
    /// abgelehnte Anmeldung.
    /// </summary>
    public bool SelbstBehebbar => Art is PostfachAbrufArt.PasswortFehlt or PostfachAbrufArt.AnmeldungAbgelehnt;
}

public static class PostfachAbrufGruende
{
    public const string KeinPasswort = "kein Passwort auf diesem PC";
    public const string FehlgeschlagenPraefix = "Abruf fehlgeschlagen: ";
    /// <summary>
    /// Anmeldepause starts with this prefix. So ArtVon reads it as AnmeldungAbgelehnt, and Meldung
    /// shortens it to "automatischer Abruf pausiert".
    /// </summary>
    public const string AnmeldungAbgelehntPraefix = "Anmeldung abgelehnt: ";

    /// <summary>Grund eines Kontos, dessen automatischer Abruf gerade pausiert.</summary>
    public const string Anmeldepause = "Anmeldung abgelehnt: automatischer Abruf pausiert";

    /// <summary>
    /// Gesperrt builds texts from these pieces and ArtVon and Arbeitsplatz parse them back, so all
    /// three must stay in step.
    /// </summary>
    private const string GesperrtPraefix = "wird gerade an ";
    private const string GesperrtEnde = " abgerufen";
    private const string AndererArbeitsplatz = "einem anderen Arbeitsplatz";

    /// <summary>
    /// A blank name yields the AndererArbeitsplatz wording, which Arbeitsplatz maps back to "".
    /// </summary>
    public static string Gesperrt(string arbeitsplatz) =>
        string.IsNullOrWhiteSpace(arbeitsplatz)
            ? "wird gerade an einem anderen Arbeitsplatz abgerufen"
            : GesperrtPraefix + arbeitsplatz.Trim() + GesperrtEnde;

    public static string Fehlgeschlagen(string meldung) => FehlgeschlagenPraefix + (meldung ?? "").Trim();

    public static string AnmeldungAbgelehnt(string meldung) => AnmeldungAbgelehntPraefix + (meldung ?? "").Trim();

    public static PostfachAbrufArt ArtVon(string? hinweis)
    {
        var h = (hinweis ?? "").Trim();

        // Order matters. A lock text wins first, then a rejected login. KeinPasswort is matched
        // anywhere, so "Abruf fehlgeschlagen: kein Passwort auf diesem PC" counts as
        // PasswortFehlt. Null or blank gives Fehlgeschlagen.
        if (h.StartsWith(GesperrtPraefix, StringComparison.OrdinalIgnoreCase))
            return PostfachAbrufArt.Gesperrt;
        if (h.StartsWith(AnmeldungAbgelehntPraefix, StringComparison.OrdinalIgnoreCase))
            return PostfachAbrufArt.AnmeldungAbgelehnt;
        if (h.IndexOf(KeinPasswort, StringComparison.OrdinalIgnoreCase) >= 0)
            return PostfachAbrufArt.PasswortFehlt;

        return PostfachAbrufArt.Fehlgeschlagen;
    }

    public static string Meldung(string? hinweis)
    {
        var h = (hinweis ?? "").Trim();

        // Only these two prefixes are stripped, and a lock text comes back whole. "Anmeldung
        // abgelehnt:  falsches Passwort" gives "falsches Passwort".
        foreach (var praefix in new[] { FehlgeschlagenPraefix, AnmeldungAbgelehntPraefix })
            if (h.StartsWith(praefix, StringComparison.OrdinalIgnoreCase))
                return h[praefix.Length..].Trim();

        return h;
    }

    /// <summary>
    /// Der Arbeitsplatz hinter einem «wird gerade an X abgerufen» — sonst leer. «einem
    /// anderen Arbeitsplatz» steht für ein Gerät ohne bekannten Namen und ergibt ebenfalls leer.
    /// </summary>
    public static string Arbeitsplatz(string? hinweis)
    {
        var h = (hinweis ?? "").Trim();
        // "wird gerade an PC-7 abgerufen" gives "PC-7". A missing " abgerufen" ending leaves the
        // rest as the name.
        if (!h.StartsWith(GesperrtPraefix, StringComparison.OrdinalIgnoreCase))
            return "";

        var ort = h[GesperrtPraefix.Length..];
        if (ort.EndsWith(GesperrtEnde, StringComparison.OrdinalIgnoreCase))
            ort = ort[..^GesperrtEnde.Length];

        ort = ort.Trim();
        return string.Equals(ort, AndererArbeitsplatz, StringComparison.OrdinalIgnoreCase) ? "" : ort;
    }

    /// <summary>
    /// Die Meldung ohne die Adresse (auch in &lt;&gt;, () oder [] eingefasst); bleibt
    /// danach nichts übrig, die Meldung unverändert.
    /// </summary>
    public static string OhneAdresse(string? meldung, string? adresse)
    {
        var m = (meldung ?? "").Trim();
        var a = (adresse ?? "").Trim();

        if (m.Length == 0 || a.Length == 0)
            return m;

        var s = m;
        // Bracketed forms go first so their brackets vanish with the address, and the bare form
        // catches the rest. Each hit becomes a space so neighbouring words don't merge. The
        // address is trimmed and non-empty, so a space never recreates a match and the loop ends.
        foreach (var form in new[] { $"<{a}>", $"({a})", $"[{a}]", a })
            while (s.IndexOf(form, StringComparison.OrdinalIgnoreCase) is var i && i >= 0)
                s = s.Remove(i, form.Length).Insert(i, " ");

        s = string.Join(" ", s.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        s = s.Trim(' ', ':', ';', ',', '-', '–', '—');

        return s.Length == 0 ? m : s;
    }
}

/// <summary>
/// Ordne sorts booleans descending, so true comes first. Null input gives an empty list, and null
/// entries are dropped.
/// </summary>
public static class PostfachAbrufProbleme
{
    /// <summary>
    /// Ein Problem aus dem, was sich am Konto ablesen lässt — sonst null.
    /// </summary>
    public static PostfachAbrufProblem? Aus(int kontoId, string? adresse, string? hinweis, string? ordnerFehler)
    {
        // The hint at the account takes precedence. A folder error is reported only when there is
        // no hint.
        if (!string.IsNullOrWhiteSpace(hinweis))
            return new PostfachAbrufProblem
            {
                KontoId = kontoId,
                Adresse = (adresse ?? "").Trim(),
                Grund = hinweis!.Trim(),
                Art = PostfachAbrufGruende.ArtVon(hinweis),
            };

        if (!string.IsNullOrWhiteSpace(ordnerFehler))
            return new PostfachAbrufProblem
            {
                KontoId = kontoId,
                Adresse = (adresse ?? "").Trim(),
                Grund = ordnerFehler!.Trim(),
                Art = PostfachAbrufArt.Teilfehler,
            };

        return null;
    }

    /// <summary>Erst was selbst behebbar ist, dann die vollen Ausfälle, dann nach Adresse.</summary>
    public static IReadOnlyList<PostfachAbrufProblem> Ordne(IEnumerable<PostfachAbrufProblem> probleme) =>
        (probleme ?? [])
        .Where(p => p != null)
        .OrderByDescending(p => p.SelbstBehebbar)
        .ThenByDescending(p => p.GarNichtAbgerufen)
        .ThenBy(p => p.Adresse, StringComparer.OrdinalIgnoreCase)
        .ToList();
}
