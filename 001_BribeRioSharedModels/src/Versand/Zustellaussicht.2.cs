/*
 * Holds an immutable delivery outlook with a situation, a short text, a side line, a hint and an
 * optional date. It is built by the constructor or by one of three factories.
 */
using System;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Zustellaussicht eines Trackings: Lage, Anzeigetext, Nebenzeile, Hinweis und optionaler Termin.
/// </summary>
public sealed class Zustellaussicht
{
    /// <summary>
    /// Null strings become empty, so HatZusatz can test Length without a null check.
    /// </summary>
    public Zustellaussicht(ZustellLage lage, string text, string zusatz, string hinweis, DateTime? termin = null)
    {
        Lage = lage;
        Text = text ?? "";
        Zusatz = zusatz ?? "";
        Hinweis = hinweis ?? "";
        Termin = termin;
    }

    public ZustellLage Lage { get; }

    /// <summary>Kurztext neben dem Vorgang, z.B. "Eingetroffen".</summary>
    public string Text { get; }

    /// <summary>Nebenzeile zum Kurztext.</summary>
    public string Zusatz { get; }

    public string Hinweis { get; }

    public DateTime? Termin { get; }

    public bool HatZusatz => Zusatz.Length > 0;

    /// <summary>Sortiert nach dem Termin; ohne Termin ans Ende.</summary>
    public DateTime Sortierschluessel => Termin ?? DateTime.MaxValue;

    /// <summary>
    /// Termin keeps only am.Date and drops the time of day, so arrivals on the same day share one
    /// sort key. Both date strings use the same pattern with ZustellaussichtRechner.De.
    /// </summary>
    public static Zustellaussicht Eingetroffen(DateTime am) => new(
        ZustellLage.Zugestellt,
        "Eingetroffen",
        am.ToString("dd.MM.yyyy", ZustellaussichtRechner.De),
        $"Die Ware ist am {am.ToString("dd.MM.yyyy", ZustellaussichtRechner.De)} eingegangen.",
        am.Date);

    /// <summary>
    /// It has no Termin, so Sortierschluessel falls back to DateTime.MaxValue and a cancelled
    /// outlook sorts after all dated ones.
    /// </summary>
    public static Zustellaussicht Storniert(string hinweis) => new(ZustellLage.Entfallen, "Entfällt", "storniert", hinweis);

    public static Zustellaussicht Leer { get; } = new(
        ZustellLage.Unbekannt,
        "Kein Termin",
        "",
        "Für diesen Vorgang ist weder ein Liefertermin noch eine Sendungsnummer hinterlegt.");
}
