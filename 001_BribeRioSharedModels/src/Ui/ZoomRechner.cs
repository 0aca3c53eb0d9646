namespace BribeRio.SharedModels.Ui;

/// <summary>
/// Die reine, WPF-freie Mathematik zum globalen Zoom + pro-Maske-Override + STRG+-Rad
/// (vgl. <see cref="DesignModusRechner"/>).
/// </summary>
public static class ZoomRechner
{
    /// <summary>
    /// Every percentage returned here lies in 60–150. One wheel step up from 145 gives 150, and a
    /// delta of 0 counts as a step down. RelativerFaktor(120, 80) is 1.5.
    /// </summary>
    public const int MinProzent = 60;
    public const int MaxProzent = 150;

    /// <summary>
    /// Schrittweite in Prozent für einen Klick mit STRG+-Mausrad.
    /// </summary>
    public const int MausradSchritt = 10;

    /// <summary>
    /// Klemmt einen (auch unrealistischen) Prozentwert auf 60–150.
    /// </summary>
    public static int Klemme(int prozent) => Math.Min(MaxProzent, Math.Max(MinProzent, prozent));

    /// <summary>
    /// Effektiver Prozentwert für eine Maske: ein geklemmter pro-Maske-Eintrag, sonst
    /// der geklemmte globale Wert (ein leerer Key, ein fehlender Eintrag und ein
    /// fehlendes <see cref="ZoomEinstellungen.ProMaske"/> gelten gleich).
    /// Ohne Einstellungen 100.
    /// </summary>
    public static int EffektivProzent(ZoomEinstellungen? einstellungen, string? maskeKey)
    {
        // A mask entry replaces the global value rather than scaling it. With GlobalProzent 90 and
        // ProMaske["Kunden"] = 200, "Kunden" gets 150 and other masks get 90. ProMaske is
        // null-checked because it can still be set to null.
        return einstellungen is null
            ? 100
            : !string.IsNullOrEmpty(maskeKey) && einstellungen.ProMaske is not null
              && einstellungen.ProMaske.TryGetValue(maskeKey, out var prozent)
                ? Klemme(prozent)
                : Klemme(einstellungen.GlobalProzent);
    }

    /// <summary>
    /// Relativer Skalierungsfaktor: geklemmter effektiver Wert geteilt durch den
    /// geklemmten globalen Wert — für Inhalte, die die global skalierten Werte schon
    /// erben.
    /// </summary>
    public static double RelativerFaktor(int effektivProzent, int globalProzent) =>
        (double)Klemme(effektivProzent) / Klemme(globalProzent);

    /// <summary>
    /// Nächste Stufe für einen Mausrad-Schritt: <paramref name="mausradDelta"/> &gt; 0 = hoch,
    /// sonst runter, jeweils um <see cref="MausradSchritt"/> und geklemmt.
    /// </summary>
    public static int NaechsteStufe(int aktuellProzent, int mausradDelta) =>
        Klemme(aktuellProzent + (mausradDelta > 0 ? MausradSchritt : -MausradSchritt));
}
