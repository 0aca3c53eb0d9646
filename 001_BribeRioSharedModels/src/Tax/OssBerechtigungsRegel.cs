namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Ergebnis einer OSS-Berechtigungspruefung: erlaubt, oder das fehlende Recht samt Grund.
/// </summary>
public sealed class OssBerechtigungsErgebnis
{
    public bool Erlaubt { get; init; }

    public string? FehlendesRecht { get; init; }

    public string Grund { get; init; } = string.Empty;

    public static OssBerechtigungsErgebnis Ok() => new() { Erlaubt = true };

    public static OssBerechtigungsErgebnis Fehlt(string recht, string grund)
        => new() { Erlaubt = false, FehlendesRecht = recht, Grund = grund };
}

/// <summary>
/// Berechtigungsregeln fuer ausgehende OSS-/IOSS-Union-Meldungen (<see cref="OssReturn"/>, <c>oss_returns</c>).
///
/// <para>
/// <b>Fail closed:</b> eine Operation ist nur erlaubt, wenn die jeweilige Regel
/// <see cref="OssBerechtigungsErgebnis.Ok"/> liefert.
/// </para>
/// </summary>
public static class OssBerechtigungsRegel
{
    /// <summary>
    /// <b>Fach-Service</b>: Statuswechsel einer ausgehenden OSS-Meldung.
    ///
    /// <para>
    /// Das zum Zielstatus gehoerige Recht wird ueber <see cref="OssPermissions.FuerStatuswechsel"/>
    /// ermittelt; fehlt es, ist der Wechsel unzulaessig.
    /// </para>
    ///
    /// <para>
    /// <b>Vier Augen</b> sind einstellbar (<paramref name="vierAugenPflicht"/>) und gelten,
    /// wenn aktiv, fuer den Wechsel nach Freigabe, Export und Uebermittlung.
    /// </para>
    /// </summary>
    public static OssBerechtigungsErgebnis DarfStatusWechseln(
        OssReturn meldung,
        OssReturnStatus nach,
        string benutzer,
        Func<string, bool> hatRecht,
        bool vierAugenPflicht = false)
    {
        // Both checks run before any rule is looked up, so a missing delegate fails loudly instead
        // of being read as "no right".
        if (meldung is null) throw new ArgumentNullException(nameof(meldung));
        if (hatRecht is null) throw new ArgumentNullException(nameof(hatRecht));

        // A null right means the target status needs no dedicated right. The four-eyes check below
        // still applies in that case.
        var recht = OssPermissions.FuerStatuswechsel(nach);
        if (recht is not null && !hatRecht(recht))
            return OssBerechtigungsErgebnis.Fehlt(recht,
                $"Fuer den Wechsel nach {nach} fehlt das Recht \"{recht}\".");

        // The `or` patterns bind only to `nach`. The condition is read as: four-eyes required, and
        // the target is one of the three statuses, and the rule is not met. Any other target
        // status skips this check entirely.
        if (vierAugenPflicht && nach is OssReturnStatus.Freigegeben or OssReturnStatus.Exportiert
                                            or OssReturnStatus.Uebermittelt
            && !OssMeldungsWorkflow.VierAugenErfuellt(meldung, benutzer))
            return OssBerechtigungsErgebnis.Fehlt(recht ?? "Oss.Approve",
                $"Vier-Augen-Prinzip: \"{meldung.ErstelltVon}\" hat die Meldung erstellt und " +
                $"kann sie nicht selbst nach {nach} versetzen.");

        // Reached only when the right check and, if active, the four-eyes check both passed.
        return OssBerechtigungsErgebnis.Ok();
    }

    /// <summary>
    /// <b>Fach-Service</b>: eine ermittelte Steuerentscheidung ueberschreiben.
    ///
    /// <para>
    /// Der Aufrufer muss den Grund mitgeben; ohne Begruendung wird die Aenderung nicht gespeichert,
    /// weil die Revisionsspur sonst die Ursache verloren gaenge.
    /// </para>
    /// </summary>
    public static OssBerechtigungsErgebnis DarfSteuerUebersteuern(string? begruendung, Func<string, bool> hatRecht)
    {
        if (hatRecht is null) throw new ArgumentNullException(nameof(hatRecht));

        // The right is checked before the reason. A caller without the right is told about the
        // right, not about a missing reason.
        if (!hatRecht("Oss.OverrideTaxDecision"))
            return OssBerechtigungsErgebnis.Fehlt("Oss.OverrideTaxDecision",
                "Das Uebersteuern einer ermittelten Steuerentscheidung erfordert das Recht \"Oss.OverrideTaxDecision\".");

        // Whitespace-only text counts as no reason, so a blank string cannot stand in for an audit
        // entry.
        if (string.IsNullOrWhiteSpace(begruendung))
            return OssBerechtigungsErgebnis.Fehlt("Oss.OverrideTaxDecision",
                "Eine Uebersteuerung ohne Begruendung wird nicht gespeichert. Der Grund gehoert in die Revisionsspur.");

        return OssBerechtigungsErgebnis.Ok();
    }

    /// <summary>
    /// <b>Fach-Service</b>: Steuersaetze und Gebietsregeln anlegen oder aendern.
    /// </summary>
    public static OssBerechtigungsErgebnis DarfSteuerregelnAendern(Func<string, bool> hatRecht)
    {
        // No null check on the delegate here; a null delegate throws NullReferenceException on
        // this call.
        if (!hatRecht("Oss.EditTaxRules"))
            return OssBerechtigungsErgebnis.Fehlt("Oss.EditTaxRules",
                "Das Pflegen von Steuersaetzen und Gebietsregeln erfordert das Recht \"Oss.EditTaxRules\".");

        return OssBerechtigungsErgebnis.Ok();
    }

    /// <summary>
    /// <b>Fach-Service</b>: die OSS-Teilnahme pflegen.
    /// </summary>
    public static OssBerechtigungsErgebnis DarfKonfigurationAendern(Func<string, bool> hatRecht)
    {
        // Like the tax-rule check, this depends only on the single right and ignores any workflow
        // state.
        if (!hatRecht("Oss.Configure"))
            return OssBerechtigungsErgebnis.Fehlt("Oss.Configure",
                "Das Pflegen der OSS-Teilnahme erfordert das Recht \"Oss.Configure\".");

        return OssBerechtigungsErgebnis.Ok();
    }
}
