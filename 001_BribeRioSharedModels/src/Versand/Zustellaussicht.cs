using System;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Lesbare Aussicht auf den Zustell-Termin — die Zahl dafür kommt vom Carrier und
/// liegt im <see cref="ZustellungsInfo"/>; das hier ist die menschliche Übersetzung.
/// </summary>
public sealed class Zustellaussicht
{
    /// <summary>
    /// Only Lage and the three strings are required. All dates default to null, as in Storniert and
    /// Leer.
    /// </summary>
    public Zustellaussicht(ZustellLage lage, string text, string zusatz, string hinweis,
        DateTime? termin = null, DateTime? zeitpunkt = null,
        DateTime? fensterVon = null, DateTime? fensterBis = null)
    {
        Lage = lage;
        // Null strings become empty, so Text, Zusatz and Hinweis are never null and HatZusatz can
        // read Length directly.
        Text = text ?? "";
        Zusatz = zusatz ?? "";
        Hinweis = hinweis ?? "";
        // This is the sort key. Without it the entry sorts after every dated one, because
        // Sortierschluessel falls back to DateTime.MaxValue. Eingetroffen passes only the date
        // part.
        Termin = termin;
        // A value at exactly 00:00 counts as date-only for HatUhrzeit, while 00:30 counts as
        // carrying a time.
        Zeitpunkt = zeitpunkt;
        FensterVon = fensterVon;
        FensterBis = fensterBis;
    }

    /// <summary>Wohin die Sendung gerade wandert. Der Anzeige-Ort.</summary>
    public ZustellLage Lage { get; }

    /// <summary>Das Label in der Zelle — "Morgen", "Noch 3 Stunden", "Eingetroffen".</summary>
    public string Text { get; }

    /// <summary>
    /// Kleine Zugabe hinter dem Label — "26.07.2026", "+3 T.", "10:00–12:00". Leer bei
    /// Nachbarstunden, wo das Label schon alles sagt ("Noch 3 Stunden" ohne Datum).
    /// </summary>
    public string Zusatz { get; }

    /// <summary>Der lange Satz — kommt in den Zell-Tooltip.</summary>
    public string Hinweis { get; }

    /// <summary>Der Tag, an dem zugestellt wird — fürs Sortieren.</summary>
    public DateTime? Termin { get; }

    /// <summary>
    /// Der genaue Zeitpunkt, wenn der Carrier einen liefert. <c>null</c>, wo nur ein Tag bekannt ist.
    /// </summary>
    public DateTime? Zeitpunkt { get; }

    /// <summary>Stunden-/Früh-/Abend-Zustellung: der an die Uhrzeit gebundene Teil.</summary>
    public DateTime? FensterVon { get; }
    public DateTime? FensterBis { get; }

    /// <summary>
    /// Ob der <see cref="Zeitpunkt"/> eine Uhrzeit trägt.
    /// </summary>
    public bool HatUhrzeit => Zeitpunkt is { } z && z.TimeOfDay != TimeSpan.Zero;

    /// <summary>
    /// A window with only one end set counts as no window.
    /// </summary>
    public bool HatFenster => FensterVon != null && FensterBis != null;
    public bool HatZusatz => Zusatz.Length > 0;

    /// <summary>
    /// Sortierstelle für die Rohdaten-Tabelle — fehlt der Termin, hinten dran.
    /// </summary>
    public DateTime Sortierschluessel => Termin ?? DateTime.MaxValue;

    /// <summary>
    /// Eingetroffen — am <paramref name="am"/>.
    /// </summary>
    public static Zustellaussicht Eingetroffen(DateTime am) => new(
        ZustellLage.Zugestellt, "Eingetroffen", am.ToString("dd.MM.yyyy", ZustellaussichtRechner.De),
        $"Die Ware ist am {am.ToString("dd.MM.yyyy", ZustellaussichtRechner.De)} eingegangen.",
        termin: am.Date);

    /// <summary>Storno — der Tag zählt nicht mehr.</summary>
    public static Zustellaussicht Storniert(string hinweis) =>
        new(ZustellLage.Entfallen, "Entfällt", "storniert", hinweis);

    /// <summary>Kein Termin hinterlegt — weder aus Sicht noch aus Carrier.</summary>
    public static Zustellaussicht Leer { get; } = new(
        ZustellLage.Unbekannt, "Kein Termin", "",
        "Für diesen Vorgang ist weder ein Liefertermin noch eine Sendungsnummer hinterlegt.");
}
