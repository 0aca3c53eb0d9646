using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Auftrag fuer alle Buchungen eines Lieferschein- oder Rechnungsvorgangs.
/// </summary>
public sealed class VerkaufsBuchungsAuftrag
{
    public int FirmaId { get; init; }
    /// <summary>
    /// Text fields default to empty strings rather than null.
    /// </summary>
    public string BelegTyp { get; init; } = "";
    public string BelegNummer { get; init; } = "";
    public VerkaufsBuchungsModus Modus { get; init; }
    public string Referenz { get; init; } = "";
    public string RueckgabeReferenz { get; init; } = "";
    /// <summary>
    /// Bestehende Referenz-Schlüssel desselben Belegs.
    /// </summary>
    public IReadOnlyList<string> ReferenzenBisher { get; init; } = Array.Empty<string>();
    public DateTime DatumUtc { get; init; }
    public string Ursache { get; init; } = "";
    public Guid VorgangId { get; init; }
    public Guid? BenutzerId { get; init; }
    public string BenutzerName { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array like ReferenzenBisher, so reading the rows needs no null check
    /// unless null is set explicitly.
    /// </summary>
    public IReadOnlyList<VerkaufsBuchungsZeile> Zeilen { get; init; } = Array.Empty<VerkaufsBuchungsZeile>();
}

/// <summary>
/// Eine im Verkauf abgebaute Menge.
/// </summary>
public sealed record VerkaufsBuchung(int ProduktId, int LagerortId, int Menge, int? BestandVorher, int? BestandNachher);

/// <summary>
/// Ein Artikel, dessen benoetigte Menge die verfuegbare Menge uebersteigt.
/// </summary>
public sealed record VerkaufsFehlmenge(int ProduktId, int Benoetigt, int Verfuegbar);

/// <summary>
/// Eine im Lieferschein zugeteilte Warenmenge.
/// </summary>
public sealed record VerkaufsLieferung(string Schluessel, decimal Menge);

/// <summary>
/// Ergebnis einer Verkaufsbuchung.
/// </summary>
public sealed class VerkaufsBuchungsErgebnis
{
    /// <summary>
    /// IstFehlbestand tests only the exact, case-sensitive value "fehlbestand".
    /// </summary>
    public string Status { get; init; } = "";
    /// <summary>
    /// The lists default to empty arrays, so an unset result can be enumerated without null checks.
    /// </summary>
    public IReadOnlyList<VerkaufsBuchung> Buchungen { get; init; } = Array.Empty<VerkaufsBuchung>();
    public IReadOnlyList<VerkaufsFehlmenge> Fehlmengen { get; init; } = Array.Empty<VerkaufsFehlmenge>();
    public IReadOnlyList<int> OhneBestand { get; init; } = Array.Empty<int>();
    public IReadOnlyList<VerkaufsLieferung> Lieferungen { get; init; } = Array.Empty<VerkaufsLieferung>();
    /// <summary>
    /// OhneMigration sets this together with the status "migration_fehlt"; that result carries no
    /// postings, shortfalls or deliveries.
    /// </summary>
    public bool MigrationFehlt { get; init; }

    /// <summary>
    /// Die Warenausgabe geht über den vorhandenen Bestand hinaus.
    /// </summary>
    public bool IstFehlbestand => Status == "fehlbestand";

    /// <summary>
    /// Ausgabe wurde nicht ausgeführt, weil die Bestandsverwaltung noch nicht migriert ist.
    /// Ein leerer Status ist hier unzulässig, weil es wie eine erfolgreiche Bestandsbuchung aussähe.
    /// </summary>
    public static VerkaufsBuchungsErgebnis OhneMigration() => new()
    {
        Status = "migration_fehlt",
        MigrationFehlt = true,
    };
}
