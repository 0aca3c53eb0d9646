using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Eingang;

/// <summary>
/// Die fertigen Texte zu den Abweichungen eines Eingangs. Die Oberfläche
/// übersetzt die Schlüssel; die Reihenfolge ist Grund, dann Zustand.
/// </summary>
public static class EingangAbweichung
{
    /// <summary>Text eines Klärgrundes.</summary>
    public static string GrundText(EingangKlaergrund grund)
        => EnumHelper.GetDescriptionFromValue(grund);

    /// <summary>Text eines Retourenstatus.</summary>
    public static string StatusText(EinkaufRetoureStatus status)
        => EnumHelper.GetDescriptionFromValue(status);

    /// <summary>
    /// Text der Zustandsklasse.
    /// </summary>
    public static string ZustandText(EingangZustandsklasse zustand)
        => EnumHelper.GetDescriptionFromValue(zustand);

    /// <summary>Trägt die Zeile eine Abweichung?</summary>
    public static bool IstAbweichend(Eingangsposition? position)
        => position != null && position.HatAbweichung;

    /// <summary>Trägt die Zeile ausdrücklich eine Abweichung — ein Mangelgrund
    /// ODER der Defekt-Zustand.</summary>
    public static bool IstAusdruecklichAbweichend(Eingangsposition? position)
        => position != null
           && (IstMangelGrund(position.Klaergrund)
               || position.Zustandsklasse == EingangZustandsklasse.Defekt);

    /// <summary>Ist der Grund ein Mangel? Keiner, UnbekannterAbsender und
    /// UnklareZuordnung sind es nicht.</summary>
    public static bool IstMangelGrund(EingangKlaergrund grund) => grund switch
    {
        EingangKlaergrund.Keiner => false,
        EingangKlaergrund.UnbekannterAbsender => false,
        EingangKlaergrund.UnklareZuordnung => false,
        _ => true,
    };

    /// <summary>
    /// Die Abweichungen eines Vorgangs, zu einer Zeile verdichtet. Leerer
    /// Ertrag = keine Abweichung. Erst die Gründe, dann die Zustände, jeweils
    /// nach Häufigkeit.
    /// </summary>
    public static string Zusammenfassung(IEnumerable<Eingangsposition>? positionen)
    {
        if (positionen == null) return string.Empty;
        // Deviating lines come from HatAbweichung, not IstAusdruecklichAbweichend, so lines
        // without a defect reason can appear here too.
        var abweichung = positionen.Where(IstAbweichend).ToList();
        if (abweichung.Count == 0) return string.Empty;

        var teile = new List<string>();
        // Each line is counted once: lines with a reason are grouped by reason, and only lines
        // without a reason are grouped by state. Ties are ordered by enum value so the text stays
        // stable.
        teile.AddRange(abweichung
            .Where(p => p.Klaergrund != EingangKlaergrund.Keiner)
            .GroupBy(p => p.Klaergrund)
            .OrderByDescending(g => g.Count()).ThenBy(g => (int)g.Key)
            .Select(g => Mit(GrundText(g.Key), g.Count())));
        teile.AddRange(abweichung
            .Where(p => p.Klaergrund == EingangKlaergrund.Keiner)
            .GroupBy(p => p.Zustandsklasse)
            .OrderByDescending(g => g.Count()).ThenBy(g => (int)g.Key)
            .Select(g => Mit(
                g.Key == EingangZustandsklasse.Nicht_beruecksichtigen
                    ? "Zustand ungeprüft" : ZustandText(g.Key),
                g.Count())));

        // Example: two damaged and one wrong-item line, plus one defect-state line, give "Damaged
        // (2) · Wrong item · Defect" using their description texts.
        return string.Join(" · ", teile);
    }

    /// <summary>
    /// A count is appended only above one.
    /// </summary>
    private static string Mit(string text, int anzahl)
        => anzahl > 1 ? $"{text} ({anzahl})" : text;

    /// <summary>Alle wählbaren Gründe, in Wertfolge, mit ihrem Text.</summary>
    public static IReadOnlyList<KeyValuePair<EingangKlaergrund, string>> WaehlbareGruende()
        => Enum.GetValues<EingangKlaergrund>()
            .OrderBy(g => (int)g)
            .Select(g => new KeyValuePair<EingangKlaergrund, string>(g, GrundText(g)))
            .ToList();

    /// <summary>
    /// Alle wählbaren Retourenstände, in Wertfolge, mit ihrem Text.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<EinkaufRetoureStatus, string>> WaehlbareRetoureStaende()
        => Enum.GetValues<EinkaufRetoureStatus>()
            .OrderBy(s => (int)s)
            .Select(s => new KeyValuePair<EinkaufRetoureStatus, string>(s, StatusText(s)))
            .ToList();
}
