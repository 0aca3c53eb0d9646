using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Schnittstelle;

/// <summary>
/// Ergebnis einer Freigabeprüfung, bei nein mit Begründung.
/// Begründungen sind maschinenlesbare Texte – Klartext entsteht in der
/// Anwendung nach Sprache.
/// </summary>
/// <param name="Erlaubt">true bei "ok", sonst false.</param>
/// <param name="Grund">Maschinengrund bei false, sonst null.</param>
public sealed record FreigabeEntscheid(bool Erlaubt, string? Grund)
{
    /// <summary>Entscheid "ok": Freigabe erlaubt.</summary>
    public static FreigabeEntscheid Ja { get; } = new(true, null);

    /// <summary>Entscheid "nein" mit maschinenlesbarem Grund.</summary>
    public static FreigabeEntscheid Nein(string grund) => new(false, grund);
}

/// <summary>
/// Regeln der externen Schnittstelle, ob eine Tabelle bzw. View
/// freigegeben werden darf.
/// </summary>
public static class SchnittstelleFreigabeRegeln
{
    /// <summary>
    /// Quellwert der eigenen Datenbank.
    /// </summary>
    public const string QuelleBribeRio = "briberio";

    /// <summary>
    /// Nicht-freigebbare SQL-Typen, ohne Längenangaben.
    /// </summary>
    private static readonly HashSet<string> NichtFreigebbar = new(StringComparer.OrdinalIgnoreCase)
    {
        "binary", "varbinary", "image", "timestamp", "rowversion",
        "xml", "geography", "geometry", "hierarchyid", "sql_variant"
    };

    /// <summary>
    /// Die sieben Regeln in fester Reihenfolge:
    /// gesperrte Tabelle → ohne Firma-Spalte → eigene Datenbank nur lesbar
    /// bzw. View/Quelle nur lesbar → Typprüfung → Einkaufspreise.
    /// Eine Anfrage mit mehreren Befunden trägt den ersten in dieser
    /// Reihenfolge.
    /// </summary>
    /// <param name="a">Die Angaben zur gewünschten Freigabe.</param>
    /// <returns>Ergebnis und Grund.</returns>
    public static FreigabeEntscheid Pruefe(FreigabeAnfrage a)
    {
        ArgumentNullException.ThrowIfNull(a);
        // Null and empty create/change lists both mean a read-only request.
        var schreiben = (a.SpaltenAnlegen?.Count ?? 0) > 0
            || (a.SpaltenAendern?.Count ?? 0) > 0;
        var spalten = a.Spalten ?? Array.Empty<SpaltenInfo>();

        // Eigene BribeRio-Datenbank: Sperrliste, Firma-Spalte Pflicht,
        // immer nur lesbar.
        if (string.Equals(a.Quelle?.Trim(), QuelleBribeRio, StringComparison.OrdinalIgnoreCase))
        {
            // Quelle is trimmed and compared ignoring case; a null or any other value takes the
            // foreign-database branch.
            if (SchnittstelleSperrliste.IstGesperrt(a.Schema, a.Tabelle))
            {
                return FreigabeEntscheid.Nein("gesperrte_tabelle");
            }
            if (!a.HatFirmaId)
            {
                return FreigabeEntscheid.Nein("ohne_firma_id");
            }
            if (schreiben)
            {
                return FreigabeEntscheid.Nein("briberio_nur_lesen");
            }
        }
        else
        {
            // Fremde Datenbanken: Views nur lesbar, Schreiben nur bei
            // beschreibbarer Quelle.
            if (schreiben && a.IstView)
            {
                // Checked before the source flag, so a view in a writable source still reports
                // view_nur_lesen.
                return FreigabeEntscheid.Nein("view_nur_lesen");
            }
            if (schreiben && !a.QuelleBeschreibbar)
            {
                return FreigabeEntscheid.Nein("quelle_nur_lesen");
            }
        }

        // Columns to be created or changed join the names, so the purchase-price check also covers
        // columns not yet in the table. The type check below sees only existing columns.
        var namen = new HashSet<string>(spalten.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
        foreach (var name in (a.SpaltenAnlegen ?? Array.Empty<string>())
            .Concat(a.SpaltenAendern ?? Array.Empty<string>()))
        {
            namen.Add(name);
        }

        // Nicht freigebbarer Typ.
        if (spalten.Any(s => !TypFreigebbar(s.SqlTyp)))
        {
            // One excluded column rejects the whole table, even for read-only access.
            return FreigabeEntscheid.Nein("typ_nicht_freigebbar");
        }

        // Einkaufspreise: nur mit ausdrücklichem Adminhaken.
        if (!a.AdminSiehtEinkaufspreise && namen.Any(IstEinkaufspreis))
        {
            return FreigabeEntscheid.Nein("einkaufspreise");
        }

        return FreigabeEntscheid.Ja;
    }

    /// <summary>
    /// Freigebbarkeit eines SQL-Typs: wird Typ(länge) vorgelegt, zählt
    /// allein der Grundtyp vor der Klammer, Groß-/Kleinschreibung
    /// unerheblich.
    /// </summary>
    /// <param name="sqlTyp">SQL-Typ wie von der Datenbank gemeldet.</param>
    /// <returns>true bei freigebbarem Typ, false bei ausgeschlossenem.</returns>
    public static bool TypFreigebbar(string? sqlTyp)
    {
        var grund = (sqlTyp ?? string.Empty).Trim();
        var klammer = grund.IndexOf('(');
        if (klammer >= 0)
        {
            grund = grund[..klammer].Trim();
        }
        // Null, blank or "(10)" leave an empty base type, which counts as not shareable.
        // "VARBINARY(MAX)" reduces to "varbinary" and is rejected; "nvarchar(50)" passes.
        return grund.Length > 0 && !NichtFreigebbar.Contains(grund);
    }

    /// <summary>
    /// Einkaufspreis in Feldnamen: "einkaufspreis" bzw. "einkaufs_preis"
    /// im Namen, oder EK als eigenes Wort (CamelCase bzw. Unterstrich)
    /// zusammen mit "preis" im Namen.
    /// </summary>
    /// <param name="spalte">Spaltenname wie von der Datenbank gemeldet.</param>
    /// <returns>true bei Einkaufspreis, sonst false.</returns>
    public static bool IstEinkaufspreis(string? spalte)
    {
        if (string.IsNullOrWhiteSpace(spalte))
        {
            return false;
        }
        var gesamt = spalte.ToLowerInvariant();
        // Lowercased first, so "EinkaufsPreis" and "EINKAUFS_PREIS" match too.
        if (gesamt.Contains("einkaufspreis", StringComparison.Ordinal)
            || gesamt.Contains("einkaufs_preis", StringComparison.Ordinal))
        {
            return true;
        }
        // Underscores become spaces, then the name splits at case changes, keeping runs of
        // capitals whole. "EKPreis" and "ek_preis" both yield "ek" and "preis" and match;
        // "Ekpreis" yields only "ekpreis" and does not.
        var teile = Regex
            .Matches(spalte.Replace('_', ' '), "[A-Z]?[a-z0-9]+|[A-Z]+(?![a-z])")
            .Select(m => m.Value.ToLowerInvariant())
            .ToList();
        // "preis" is searched in the whole lowercased name, so "PreisEK" matches too.
        return teile.Contains("ek") && gesamt.Contains("preis", StringComparison.Ordinal);
    }
}
