/*
 * Immutable records for a preview of what an AI product-list filter matches: catalog rows, filter
 * values with hit counts and categories, combined in one preview record.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>Eine Katalog-Zeile einer Produktvorschau.</summary>
public sealed record ProduktlisteKiZeile
{
    /// <summary>
    /// Text fields default to an empty string, so an unset number or designation is empty rather
    /// than null.
    /// </summary>
    public string Nummer { get; init; } = "";

    public string Bezeichnung { get; init; } = "";

    public string? Hersteller { get; init; }

    public string? Zustand { get; init; }

    public string? Kategorie { get; init; }

    public int Bestand { get; init; }

    public decimal PreisBrutto { get; init; }

    public bool ImShop { get; init; }
}

/// <summary>Ein Filterwert mit Trefferzahl.</summary>
public sealed record ProduktlisteKiWahl(string Wert, int Anzahl);

/// <summary>
/// Unlike the string-valued choices, a category carries its Guid alongside the display name and hit
/// count.
/// </summary>
public sealed record ProduktlisteKiKategorie(System.Guid Id, string Name, int Anzahl);

/// <summary>
/// Was eine KI-Filterung trifft: die Zahl, eine Stichprobe und die
/// noch offenen Auswahlen samt <see cref="Hinweise"/>.
/// </summary>
public sealed record ProduktlisteKiVorschau
{
    public int Treffer { get; init; }

    public int Gesamt { get; init; }

    /// <summary>
    /// Each list defaults to a shared empty array, so a preview built without setting it yields an
    /// empty list instead of null.
    /// </summary>
    public IReadOnlyList<ProduktlisteKiZeile> Zeilen { get; init; } = Array.Empty<ProduktlisteKiZeile>();

    public IReadOnlyList<ProduktlisteKiWahl> Zustaende { get; init; } = Array.Empty<ProduktlisteKiWahl>();

    public IReadOnlyList<ProduktlisteKiWahl> Hersteller { get; init; } = Array.Empty<ProduktlisteKiWahl>();

    public IReadOnlyList<ProduktlisteKiKategorie> Kategorien { get; init; } = Array.Empty<ProduktlisteKiKategorie>();

    public IReadOnlyList<string> Hinweise { get; init; } = Array.Empty<string>();
}
