/*
 * Turns already loaded evaluation data into one semicolon-separated CSV text made of sections,
 * each with a bracketed title and a header row, separated by blank lines. The title row and the
 * ranking section are always written. The KPI, cost history, purchase, compensation and note
 * sections appear only when data for them is passed. Every cell goes through Zeile and Escape.
 * Numbers, dates and month names use the German culture held in De, whatever the machine's culture
 * is.
 */
using System.Text;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.HrAuswertung;

/// <summary>
/// Baut den CSV-Inhalt des Mitarbeiter-Auswertungs-Exports aus den übergebenen Modellen.
/// </summary>
public static class MitarbeiterAuswertungCsvBuilder
{
    /// <summary>
    /// de-DE uses a dot for thousands and a comma for decimals, so 1234.5m with N2 gives 1.234,50,
    /// and it gives German month names such as März.
    /// </summary>
    private static readonly System.Globalization.CultureInfo De =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// monat, when set, must be 1–12, otherwise the DateTime constructor throws. kostenverlauf and
    /// kosten are read through Count with no null check, so they must be lists, though they may be
    /// empty. verguetungen and notizen may also be null.
    /// </summary>
    public static string Baue(
        int jahr, int? monat, string? abteilung,
        IReadOnlyList<MitarbeiterRanglisteItem> rangliste,
        MitarbeiterAuswertungResult? kpis,
        IReadOnlyList<MonatsKostenZeile> kostenverlauf,
        IReadOnlyList<MitarbeiterKostenEintrag> kosten,
        IReadOnlyList<MitarbeiterVerguetung> verguetungen,
        IReadOnlyList<MitarbeiterNotiz> notizen)
    {
        var sb = new StringBuilder();

        // Kopfzeile
        var monatsText = monat.HasValue ? new DateTime(jahr, monat.Value, 1).ToString("MMMM", De) : "Gesamtjahr";
        // In the title row, a blank or null abteilung shows as Alle Abteilungen and a null monat
        // shows as Gesamtjahr.
        sb.AppendLine(Zeile(
            "HR-Auswertung",
            $"Jahr {jahr}",
            monatsText,
            string.IsNullOrWhiteSpace(abteilung) ? "Alle Abteilungen" : abteilung!));
        sb.AppendLine();

        // Rangliste
        sb.AppendLine("[Rangliste]");
        // The ranking header is written even when rangliste is empty. Rows keep the caller's
        // order, and Rang is printed as given, not recomputed.
        sb.AppendLine(Zeile("Rang", "Mitarbeiter", "Abteilung", "Gesamtkosten", "Personalkosten", "Sachkosten", "Anwesenheit %"));
        foreach (var r in rangliste)
        {
            sb.AppendLine(Zeile(
                r.Rang.ToString(De),
                r.MitarbeiterName,
                r.Abteilung,
                r.GesamtKosten.ToString("N2", De),
                r.Personalkosten.ToString("N2", De),
                r.Sachkosten.ToString("N2", De),
                r.AnwesenheitsQuote.ToString("N1", De)));
        }

        // KPIs
        if (kpis is not null)
        {
            sb.AppendLine();
            // The whole section title is escaped because it contains the employee name, which
            // could hold a semicolon or a quote. The fixed section titles elsewhere need no
            // escaping.
            sb.AppendLine(Escape("[KPIs – " + kpis.MitarbeiterName + "]"));
            sb.AppendLine(Zeile("Kennzahl", "Wert"));
            sb.AppendLine(Zeile("Personalkosten", kpis.PersonalkostenGesamt.ToString("N2", De)));
            sb.AppendLine(Zeile("Sachkosten", kpis.SachkostenGesamt.ToString("N2", De)));
            sb.AppendLine(Zeile("Gesamtkosten", kpis.GesamtKosten.ToString("N2", De)));
            sb.AppendLine(Zeile("Anwesenheitsquote %", kpis.AnwesenheitsQuote.ToString("N1", De)));
            sb.AppendLine(Zeile("Kosten pro Arbeitstag", kpis.KostenProArbeitstag.ToString("N2", De)));
            sb.AppendLine(Zeile("Kosten pro Stunde", kpis.KostenProStunde.ToString("N2", De)));
            sb.AppendLine(Zeile("Krankheitstage", kpis.Krankheitstage.ToString(De)));
            sb.AppendLine(Zeile("Urlaub genommen", kpis.UrlaubGenommen.ToString(De)));
            sb.AppendLine(Zeile("Überstunden (Minuten)", kpis.UeberstundenMinuten.ToString("N0", De)));
            // A null trend, which occurs when there is no previous-month cost or it is zero,
            // leaves the value cell empty.
            sb.AppendLine(Zeile("Trend zum Vormonat %", kpis.TrendProzent.HasValue ? kpis.TrendProzent.Value.ToString("N1", De) : ""));
        }

        // Kostenverlauf
        if (kostenverlauf.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("[Kostenverlauf]");
            sb.AppendLine(Zeile("Monat", "Personalkosten", "Sachkosten", "Gesamt", "Anwesenheit %", "Überstunden (Min)", "Krankheitstage"));
            foreach (var k in kostenverlauf)
            {
                // Uses the same fallback as MonatName: Jahr 0 or below becomes 2024 and an
                // out-of-range Monat becomes 1. It formats with De, so the name is German whatever
                // the current culture is; for example, Jahr 2025 with Monat 13 gives Januar 2025.
                var monatText = new DateTime(k.Jahr > 0 ? k.Jahr : 2024,
                                             k.Monat > 0 && k.Monat <= 12 ? k.Monat : 1, 1)
                               .ToString("MMMM yyyy", De);
                sb.AppendLine(Zeile(
                    monatText,
                    k.Personalkosten.ToString("N2", De),
                    k.Sachkosten.ToString("N2", De),
                    k.GesamtKosten.ToString("N2", De),
                    k.AnwesenheitsQuote.ToString("N1", De),
                    k.UeberstundenMinuten.ToString("N0", De),
                    k.Krankheitstage.ToString(De)));
            }
        }

        // Sachkosten / Einkäufe
        if (kosten.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("[Einkäufe / Kosten]");
            sb.AppendLine(Zeile("Datum", "Kategorie", "Bezeichnung", "Lieferant", "Betrag", "Herkunft", "Bemerkung"));
            foreach (var k in kosten)
            {
                // Herkunft is written as its enum member name, untranslated.
                sb.AppendLine(Zeile(
                    k.Datum.ToString("dd.MM.yyyy", De),
                    k.KategorieAnzeige,
                    k.Bezeichnung,
                    k.Lieferant,
                    k.Betrag.ToString("N2", De),
                    k.Herkunft.ToString(),
                    k.Bemerkung));
            }
        }

        // Vergütung
        if (verguetungen is not null && verguetungen.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("[Vergütung]");
            sb.AppendLine(Zeile("Typ", "Intervall", "Betrag", "Währung", "Gültig ab", "Gültig bis", "Aktiv", "Bemerkung"));
            // An open-ended GueltigBis leaves its cell empty, and IstAktiv is written as Ja or
            // Nein.
            foreach (var v in verguetungen)
                sb.AppendLine(Zeile(
                    v.Typ.ToString(), v.Intervall.ToString(),
                    v.Betrag.ToString("N2", De), v.Waehrung,
                    v.GueltigAb.ToString("dd.MM.yyyy", De),
                    v.GueltigBis?.ToString("dd.MM.yyyy", De) ?? "",
                    v.IstAktiv ? "Ja" : "Nein",
                    v.Bemerkung));
        }

        // Notizen
        if (notizen is not null && notizen.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("[Notizen]");
            sb.AppendLine(Zeile("Erstellt am", "Titel", "Inhalt", "Erstellt von", "Vertraulich"));
            // Confidential notes are written like all others. IstVertraulich only fills the last
            // column with Ja or Nein.
            foreach (var n in notizen)
                sb.AppendLine(Zeile(
                    n.ErstelltAm.ToString("dd.MM.yyyy", De),
                    n.Titel, n.Inhalt, n.ErstelltVon,
                    n.IstVertraulich ? "Ja" : "Nein"));
        }

        return sb.ToString();
    }

    private static string Zeile(params string[] felder)
        => string.Join(";", Array.ConvertAll(felder, Escape));

    /// <summary>
    /// A null or empty value becomes an empty cell. A field containing a semicolon, a double quote
    /// or a line feed is wrapped in quotes with each inner quote doubled, so 5"; x becomes "5"";
    /// x". Anything else is written unchanged.
    /// </summary>
    private static string Escape(string? feld)
    {
        if (string.IsNullOrEmpty(feld)) return "";
        if (feld.Contains(';') || feld.Contains('"') || feld.Contains('\n'))
            return "\"" + feld.Replace("\"", "\"\"") + "\"";
        return feld;
    }
}
