using System;
using System.Globalization;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Baut die insert-only-Eintraege aus dem Puls.
///
/// Warum reine Funktion: jede Aktion braucht genau ein Feld, einen alten und
/// einen neuen Wert, den Zeitpunkt und den Benutzer. Dort, wo diese Funktion
/// nicht aufgerufen wird, entsteht kein Eintrag. Der Aufrufer trifft keine
/// Entscheidung ueber den Inhalt.
/// </summary>
public static class OssAuditProtokoll
{
    /// <summary>Bildet den Eintrag ab -- keine Dubletten-Pruefung, keine Geschaeftsregel.</summary>
    public static OssAuditEintrag Eintrag(
        int firmaId, OssAuditAktion aktion, string entitaetsTyp, string entitaetsId,
        DateTime zeitpunktUtc, string benutzer,
        string? feld = null, string? altWert = null, string? neuWert = null,
        string? begruendung = null, string? regelVersion = null, string quelle = "UI")
        => new()
        {
            FirmaId = firmaId,
            Zeitpunkt = zeitpunktUtc,
            Benutzer = benutzer,
            Aktion = aktion.ToString(),
            EntitaetsTyp = entitaetsTyp ?? string.Empty,
            EntitaetsId = entitaetsId,
            Feld = feld,
            AltWert = altWert,
            NeuWert = neuWert,
            Begruendung = begruendung,
            RegelVersion = regelVersion,
            Quelle = string.IsNullOrWhiteSpace(quelle) ? "UI" : quelle,
        };

    /// <summary>
    /// Eine manuelle Uebersteuerung einer bestaetigten Steuerentscheidung.
    /// Faellt in genau zwei Schichten: Eintrag in
    /// <c>tax_override_reasons</c> (Detailebene)
    /// und der hier gebaute Eintrag in <c>audit_log</c>.
    /// </summary>
    public static OssAuditEintrag SteuerUebersteuert(
        int firmaId, string belegSchluessel, decimal? automatischerSatz, decimal manuellerSatz,
        string begruendung, DateTime zeitpunktUtc, string benutzer, string? regelVersion = null)
        => Eintrag(
            firmaId, OssAuditAktion.SteuerentscheidungUebersteuert,
            entitaetsTyp: "DocumentTaxSnapshot", entitaetsId: belegSchluessel,
            zeitpunktUtc, benutzer,
            feld: "Steuersatz",
            altWert: automatischerSatz?.ToString(CultureInfo.InvariantCulture),
            neuWert: manuellerSatz.ToString(CultureInfo.InvariantCulture),
            begruendung: begruendung, regelVersion: regelVersion);

    /// <summary>
    /// Statuswechsel einer Meldung. Von jedem Wechsel kommt seine Aktion ohne
    /// Umweg ueber die Oberflaeche -- genau das ist der Sinn des Schreibens auf
    /// der Domain-Serviceebene statt bei der Bedienung.
    /// </summary>
    public static OssAuditEintrag MeldungsStatus(
        OssReturn meldung, OssReturnStatus von, OssReturnStatus nach,
        DateTime zeitpunktUtc, string benutzer, string? begruendung = null)
    {
        // A null return would otherwise fail only later, when FirmaId is read, so it is rejected
        // up front.
        ArgumentNullException.ThrowIfNull(meldung);
        // Any target status without its own action, including a step back, is logged as
        // MeldungErzeugt, so the Status old and new values are what tell such entries apart.
        var aktion = nach switch
        {
            OssReturnStatus.Geprueft => OssAuditAktion.MeldungGeprueft,
            OssReturnStatus.Freigegeben => OssAuditAktion.MeldungFreigegeben,
            OssReturnStatus.Exportiert => OssAuditAktion.MeldungExportiert,
            OssReturnStatus.Uebermittelt => OssAuditAktion.MeldungAlsUebermitteltMarkiert,
            OssReturnStatus.Bezahlt => OssAuditAktion.ZahlungErfasst,
            _ => OssAuditAktion.MeldungErzeugt,
        };
        // The entity id is year and quarter, e.g. 2024 and 3 give "2024-Q3"; the company id is not
        // part of it, so entries of different firms are separated only by FirmaId.
        return Eintrag(
            meldung.FirmaId, aktion, "OssReturn", $"{meldung.Jahr}-Q{meldung.Quartal}",
            zeitpunktUtc, benutzer,
            feld: "Status", altWert: von.ToString(), neuWert: nach.ToString(),
            begruendung: begruendung, regelVersion: meldung.RegelVersion);
    }

    /// <summary>
    /// Eine neu aufgebaute Meldung; bei einer Neuaggregation steht der vorige Stand als alter Wert.
    /// </summary>
    public static OssAuditEintrag MeldungAufgebaut(
        OssReturn meldung, OssReturn? vorher, DateTime zeitpunktUtc, string benutzer)
    {
        ArgumentNullException.ThrowIfNull(meldung);
        return Eintrag(
            meldung.FirmaId, OssAuditAktion.MeldungErzeugt, "OssReturn", $"{meldung.Jahr}-Q{meldung.Quartal}",
            zeitpunktUtc, benutzer,
            feld: "SteuerbetragEur",
            altWert: vorher?.SteuerbetragEur.ToString(CultureInfo.InvariantCulture),
            neuWert: meldung.SteuerbetragEur.ToString(CultureInfo.InvariantCulture),
            regelVersion: meldung.RegelVersion);
    }

    /// <summary>
    /// Eine verweigerte Aktion -- Recht fehlt, Monat gesperrt, Meldung
    /// eingefroren. Jede Verweigerung ist eine Spur ("Locked-Month- und
    /// sonstige verweigerte Aktionen").
    /// </summary>
    public static OssAuditEintrag Abgelehnt(
        int firmaId, string entitaetsTyp, string entitaetsId,
        OssBerechtigungsErgebnis? ergebnis, DateTime zeitpunktUtc, string benutzer)
        => Eintrag(
            firmaId, OssAuditAktion.AktionAbgelehnt, entitaetsTyp, entitaetsId,
            zeitpunktUtc, benutzer,
            feld: ergebnis?.FehlendesRecht,
            begruendung: ergebnis?.Grund);
}
