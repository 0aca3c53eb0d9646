namespace BribeRio.SharedModels.Tax;

using System;
using BribeRio.SharedModels.Tax;

/// <summary>
/// Steuerkategorie-Ueberschreibung einer Belegposition mit Pflichtbegruendung und Audit-Eintrag.
/// </summary>
public static class BelegpositionUebersteuerung
{
    /// <summary>
    /// Setzt <paramref name="position"/>.<see cref="Produkt.SteuerKategorieEnum"/> auf <paramref name="neu"/>,
    /// sichert den Originalwert nur beim ersten Eingriff und belegt Wer/Wann/Grund.
    /// </summary>
    /// <param name="hatRecht">True, wenn der Aufrufer die Berechtigung zum Uebersteuern besitzt.</param>
    /// <param name="firmaId">Firmenbezug des Audit-Eintrags.</param>
    /// <param name="jetztUtc">Zeitpunkt der Aenderung.</param>
    /// <exception cref="ArgumentNullException">Die Position ist null.</exception>
    /// <exception cref="InvalidOperationException">Die Pruefung verweigert die Uebersteuerung; Code und Grundtext ergeben den Meldungstext.</exception>
    public static OssAuditEintrag Uebersteuere(
        Produkt position,
        ProductVatCategory neu,
        string? benutzer,
        string? grund,
        bool hatRecht,
        int firmaId,
        DateTime jetztUtc)
    {
        if (position is null) throw new ArgumentNullException(nameof(position));

        // The check runs before any field is touched, so a refused override leaves the position
        // unchanged.
        var pruefung = PositionSteuerKategorie.PruefeUebersteuerung(position.SteuerKategorieEnum, neu, benutzer, grund, hatRecht);
        if (!pruefung.Zulaessig) throw new InvalidOperationException($"{pruefung.Code}: {pruefung.Grund}");

        // Only the first override stores the original. Later overrides keep it, so NimmZurueck
        // returns to the value from before the first one.
        if (string.IsNullOrWhiteSpace(position.SteuerKategorieOriginalSnapshot))
        {
            position.SteuerKategorieOriginalSnapshot = position.SteuerKategorieString ?? "Unclassified";
        }
        position.SteuerKategorieEnum = neu;
        position.SteuerKategorieUebersteuertVon = benutzer;
        position.SteuerKategorieUebersteuertAm = jetztUtc;
        // Trim assumes the check refused a missing reason. A null here would throw after the
        // position had already been changed.
        position.SteuerKategorieUebersteuerungsGrund = grund!.Trim();

        return OssAuditProtokoll.Eintrag(
            firmaId,
            OssAuditAktion.SteuerentscheidungUebersteuert,
            "Belegposition",
            Kennung(position),
            jetztUtc,
            benutzer,
            "SteuerKategorieString",
            position.SteuerKategorieOriginalSnapshot,
            position.SteuerKategorieString,
            grund.Trim(),
            null,
            "UI");
    }

    /// <summary>
    /// Stellt den Originalwert am Produkt wieder her und protokolliert die Ruecknahme. Ohne vorhandenen
    /// Snapshot bleibt die Position unveraendert, und es entsteht kein Audit-Eintrag.
    /// </summary>
    /// <param name="hatRecht">True, wenn der Aufrufer die Berechtigung zum Uebersteuern besitzt.</param>
    /// <exception cref="ArgumentNullException">Die Position ist null.</exception>
    /// <exception cref="InvalidOperationException">Kein Rueckholrecht.</exception>
    public static OssAuditEintrag? NimmZurueck(
        Produkt position,
        string? benutzer,
        bool hatRecht,
        int firmaId,
        DateTime jetztUtc)
    {
        if (position is null) throw new ArgumentNullException(nameof(position));
        // Permission is checked before the snapshot, so a caller without the right gets an
        // exception even when there is nothing to undo.
        if (!hatRecht) throw new InvalidOperationException("OSS_OVERRIDE_NO_PERMISSION");

        var snapshot = position.SteuerKategorieOriginalSnapshot;
        if (string.IsNullOrWhiteSpace(snapshot)) return null;

        var alt = position.SteuerKategorieString;
        position.SteuerKategorieString = snapshot;
        // Clearing the snapshot makes IstUebersteuert false and lets the next override store a
        // fresh original.
        position.SteuerKategorieOriginalSnapshot = null;
        position.SteuerKategorieUebersteuertVon = null;
        position.SteuerKategorieUebersteuertAm = null;
        position.SteuerKategorieUebersteuerungsGrund = null;

        // This uses the same action as an override, with the current string as the old value and
        // the snapshot as the new one. Only the reason text tells the two apart.
        return OssAuditProtokoll.Eintrag(
            firmaId,
            OssAuditAktion.SteuerentscheidungUebersteuert,
            "Belegposition",
            Kennung(position),
            jetztUtc,
            benutzer,
            "SteuerKategorieString",
            alt,
            snapshot,
            "Uebersteuerung zurueckgenommen",
            null,
            "UI");
    }

    /// <summary>True, solange ein Originalwert fuer die Position hinterlegt ist.</summary>
    public static bool IstUebersteuert(Produkt? position) =>
        !string.IsNullOrWhiteSpace(position?.SteuerKategorieOriginalSnapshot);

    private static string Kennung(Produkt p)
    {
        // The identifier falls back from article number to document position id to description, so
        // the audit entry always gets a non-null key.
        if (!string.IsNullOrWhiteSpace(p.ArtikelNr)) return p.ArtikelNr!;
        if (!string.IsNullOrWhiteSpace(p.DokumentPositionId)) return p.DokumentPositionId!;
        return p.Bezeichnung ?? "(ohne Bezeichnung)";
    }
}
