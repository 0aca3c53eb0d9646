using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Ein verknuepfter kaufmaennischer Beleg, wie ihn der Versender sieht.
/// </summary>
public sealed class VerknuepfterBeleg
{
    public int DokumentId { get; init; }

    /// <summary>Typ-Praefix wie im Navigator: "Angebot", "Auftrag", "Rechnung" ...</summary>
    public string DokumentTyp { get; init; } = "";

    /// <summary>Kategorie fuer Farbe/Tag im Versender.</summary>
    public BelegKategorie Kategorie { get; init; }

    /// <summary>Nummer innerhalb des Typs.</summary>
    public int Nr { get; init; }

    /// <summary>Formatierter Navigator-Status ("Storniert", "1. Mahnung" …).</summary>
    public string StatusText { get; init; } = "";

    public DateTime Datum { get; init; }

    public decimal Brutto { get; init; }

    /// <summary>
    /// Display label, e.g. type "Rechnung" with Nr 17 gives "Rechnung 17".
    /// </summary>
    public string Anzeige => $"{DokumentTyp} {Nr}";
}

/// <summary>
/// Gebuendelte Beleglinks einer Sendung. <see cref="HatFallback"/> markiert, dass ein
/// Fallback-Hinweis gesetzt ist.
/// </summary>
public sealed class ShipmentBelegLinks
{
    public string? FallbackHinweis { get; set; }

    /// <summary>
    /// Get-only lists are created with the object, so they are never null and are filled with Add.
    /// </summary>
    public List<VerknuepfterBeleg> Auftraege { get; } = new();
    public List<VerknuepfterBeleg> Lieferscheine { get; } = new();
    public List<VerknuepfterBeleg> Rechnungen { get; } = new();

    /// <summary>
    /// A fallback hint alone does not count as a link.
    /// </summary>
    public bool HasAny => Auftraege.Count + Lieferscheine.Count + Rechnungen.Count > 0;
    /// <summary>
    /// Whitespace-only hints count as absent.
    /// </summary>
    public bool HatFallback => !string.IsNullOrWhiteSpace(FallbackHinweis);
}
