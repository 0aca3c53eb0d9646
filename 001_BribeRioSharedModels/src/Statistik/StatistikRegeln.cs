using System;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Services;

namespace BribeRio.SharedModels.Statistik;

/// <summary>
/// Umsatzwirkung eines Belegtyps für die Statistik.
/// Der Zahlenwert ist das Vorzeichen: positiv = Umsatz, negativ = mindert Umsatz,
/// 0 = nicht relevant.
/// </summary>
public enum StatistikUmsatzWirkung
{
    /// <summary>
    /// The numeric values are used directly as the sign through casts; renumbering would flip or
    /// zero statistics.
    /// </summary>
    NichtRelevant = 0,
    Positiv = 1,
    Negativ = -1,
}

/// <summary>Ergebnis einer Klassifikation.</summary>
public sealed class StatistikKlassifikation
{
    public StatistikUmsatzWirkung Wirkung { get; init; }
    public string Begruendung { get; init; } = "";

    public bool IstUmsatzrelevant => Wirkung != StatistikUmsatzWirkung.NichtRelevant;
    /// <summary>
    /// Valid only because the enum values are exactly −1, 0 and 1.
    /// </summary>
    public int Vorzeichen => (int)Wirkung;

    internal static StatistikKlassifikation Of(StatistikUmsatzWirkung w, string grund) =>
        new() { Wirkung = w, Begruendung = grund };
}

/// <summary>
/// Zentrale Regel-Tabelle. Rein statisch, keine UI- oder DB-Abhängigkeit.
/// </summary>
public static class StatistikRegeln
{
    /// <summary>
    /// Klassifiziert einen Dokumenttyp: Rechnungen zählen als Umsatz,
    /// Gutschriften und Stornos mindern ihn, Angebote, Aufträge,
    /// Lieferscheine, Mahnungen und Proforma-Rechnungen sind nicht relevant.
    /// </summary>
    public static StatistikKlassifikation Klassifiziere(string? dokumentTyp)
    {
        if (string.IsNullOrWhiteSpace(dokumentTyp))
            return StatistikKlassifikation.Of(StatistikUmsatzWirkung.NichtRelevant, "Dokumenttyp leer");

        // Primär: Enum parsen
        if (TryParseDokumentArt(dokumentTyp, out var art))
            return KlassifiziereAusEnum(art);

        // Fallback: Abgleich über Textbestandteile für Alt- und Anzeigetexte.
        // Der erste Treffer in der Reihenfolge unten entscheidet.
        var lower = dokumentTyp.ToLowerInvariant();

        // Because this check comes first, any text containing "rechnung" counts as positive, even
        // if it also contains "gutschrift"; texts with "storno" or "proforma" fall through.
        if (lower.Contains("rechnung") && !lower.Contains("storno") && !lower.Contains("proforma"))
            return StatistikKlassifikation.Of(StatistikUmsatzWirkung.Positiv, "Rechnung");
        if (lower.Contains("gutschrift"))
            return StatistikKlassifikation.Of(StatistikUmsatzWirkung.Negativ, "Gutschrift");
        if (lower.Contains("storno"))
            return StatistikKlassifikation.Of(StatistikUmsatzWirkung.Negativ, "Stornierung");
        if (lower.Contains("korrekturrechnung") || lower.Contains("korrektur"))
            return StatistikKlassifikation.Of(StatistikUmsatzWirkung.Positiv, "Korrekturrechnung");
        // Prozessbelege sind nicht umsatzrelevant.
        if (lower.Contains("angebot"))
            return StatistikKlassifikation.Of(StatistikUmsatzWirkung.NichtRelevant, "Angebot — nicht umsatzrelevant");
        if (lower.Contains("auftrag"))
            return StatistikKlassifikation.Of(StatistikUmsatzWirkung.NichtRelevant, "Auftrag — nicht umsatzrelevant");
        if (lower.Contains("lieferschein"))
            return StatistikKlassifikation.Of(StatistikUmsatzWirkung.NichtRelevant, "Lieferschein — nicht umsatzrelevant");
        if (lower.Contains("mahnung"))
            return StatistikKlassifikation.Of(StatistikUmsatzWirkung.NichtRelevant, "Mahnung — nicht umsatzrelevant");
        if (lower.Contains("proforma"))
            return StatistikKlassifikation.Of(StatistikUmsatzWirkung.NichtRelevant, "Proforma — nicht umsatzrelevant");
        // Kassenbons sind umsatzrelevant.
        if (lower.Contains("kassenbon") || lower.Contains("bon"))
            return StatistikKlassifikation.Of(StatistikUmsatzWirkung.Positiv, "Kassenbon");

        return StatistikKlassifikation.Of(StatistikUmsatzWirkung.NichtRelevant, "Unbekannter Dokumenttyp");
    }

    /// <summary>
    /// Versucht, den Dokumenttyp als DokumentArt zu lesen
    /// (Groß-/Kleinschreibung und Leerzeichen werden ignoriert).
    /// </summary>
    public static bool TryParseDokumentArt(string? dokumentTyp, out DokumentArt art)
    {
        art = default;
        // Inner spaces are removed, so "Proforma Rechnung" parses as ProformaRechnung.
        // Enum.TryParse also accepts numeric strings, which would map to an enum value.
        return !string.IsNullOrWhiteSpace(dokumentTyp) &&
               Enum.TryParse(dokumentTyp.Trim().Replace(" ", ""), ignoreCase: true, out art);
    }

    public static StatistikKlassifikation Klassifiziere(DokumentArt art) => KlassifiziereAusEnum(art);

    private static StatistikKlassifikation KlassifiziereAusEnum(DokumentArt art)
    {
        return art switch
        {
            DokumentArt.Rechnung =>
                StatistikKlassifikation.Of(StatistikUmsatzWirkung.Positiv, "Rechnung"),
            DokumentArt.Gutschrift =>
                StatistikKlassifikation.Of(StatistikUmsatzWirkung.Negativ, "Gutschrift"),
            DokumentArt.RechnungMitGutschrift =>
                StatistikKlassifikation.Of(StatistikUmsatzWirkung.Positiv,
                    "Rechnung mit Gutschrift — Rechnungsteil zählt"),
            DokumentArt.GutschriftMitRechnung =>
                StatistikKlassifikation.Of(StatistikUmsatzWirkung.Negativ,
                    "Gutschrift mit Rechnung — Gutschriftsteil zählt"),
            DokumentArt.Stornorechnung =>
                StatistikKlassifikation.Of(StatistikUmsatzWirkung.Negativ, "Stornierung"),
            DokumentArt.Korrekturrechnung =>
                StatistikKlassifikation.Of(StatistikUmsatzWirkung.Positiv, "Korrekturrechnung"),
            DokumentArt.ReverseCharge =>
                StatistikKlassifikation.Of(StatistikUmsatzWirkung.Positiv, "Rechnung reverse charge"),

            // Prozessbelege sind nicht umsatzrelevant.
            DokumentArt.Angebot or DokumentArt.Auftrag
                or DokumentArt.Lieferschein
                or DokumentArt.ProformaRechnung =>
                StatistikKlassifikation.Of(StatistikUmsatzWirkung.NichtRelevant,
                    $"{art} — nicht umsatzrelevant (Zirkulationsbeleg)"),

            DokumentArt.Kassenbon =>
                StatistikKlassifikation.Of(StatistikUmsatzWirkung.Positiv,
                    "Kassenbon — Umsatz"),

            _ => StatistikKlassifikation.Of(StatistikUmsatzWirkung.NichtRelevant,
                    "Unbekannter Enum-Typ"),
        };
    }

    /// <summary>
    /// Berechnet das Vorzeichen einer Statistik-Zeile aus Quelldokument und
    /// Dokumentklassifikation.
    /// Die Klassifikation muss bereits ausgewertet sein.
    /// </summary>
    public static int StatistikVorzeichenFuerBeleg(
        Dokument dok,
        StatistikKlassifikation klass)
    {
        // The order matters: a not-relevant class yields 0 before the credit-note check can return
        // −1.
        if (!klass.IstUmsatzrelevant) return 0;
        // Ein als Gutschrift gekennzeichneter Beleg mindert den Umsatz
        // unabhängig vom Dokumenttyp.
        if (BelegentwurfRegel.IstGutschrift(dok))
            return (int)StatistikUmsatzWirkung.Negativ;
        return klass.Wirkung switch
        {
            StatistikUmsatzWirkung.Positiv => (int)StatistikUmsatzWirkung.Positiv,
            StatistikUmsatzWirkung.Negativ => (int)StatistikUmsatzWirkung.Negativ,
            _ => 0,
        };
    }
}
