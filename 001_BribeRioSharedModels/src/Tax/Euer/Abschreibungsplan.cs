namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Aktueller Plan: der Entwurf VOR der Festschreibung – gerechnet aus EINER
/// Sortendefinition (Reglement oder Metadaten). Anders als der Verlauf ist er vom Jahr
/// unabhängig und nennt den Vorschlag für den Methodenwechsel (Zeilen mit IstVorschlag =
/// IstKandidat des Tokens – Quelle ist der gewählte Wechsel selbst, nicht der Wert)
/// und die fällige Folge-IVZ.
/// Die Zeilen tragen Jahr UND Monate – damit ist der Plan EINMALIG monatsfein: die für ein
/// Antragsjahr nötige December-IVZ ist sein Monat/Monate-Bild (<see cref="Monate(int)"/>),
/// kein zweiter, anders aufgebauter Plan. Pro <see cref="AbschreibungsplanZeile"/> EINE Ruleset.
/// </summary>
public sealed record AbschreibungsplanZeile(
    int Jahr,
    int Monate,
    AfaScheibenArt Art,
    decimal Abschreibung,
    decimal Kumuliert,
    decimal Buchwert,
    bool IstVorschlag,
    bool IstLaufendesJahr);

/// <summary>
/// Rows must be in ascending year order, because the book-value lookup stops at the first row after
/// the requested year.
/// </summary>
public sealed class Abschreibungsplan
{
    public IReadOnlyList<AbschreibungsplanZeile> Zeilen { get; init; } = [];

    public AnlagegutUmwandlungsGrund Grund { get; init; }

    public bool Rechenbar => Grund == AnlagegutUmwandlungsGrund.Umwandelbar;

    public decimal Bemessungsgrundlage { get; init; }

    /// <summary>Wirtschaftsjahr des Wechsels auf linear – Vorschlag, nicht festgelegt.</summary>
    public int? WechselVorschlag { get; init; }

    /// <summary>Der Vorschlag liegt am oder vor dem laufenden Jahr: der Wechsel ist fällig.</summary>
    public bool WechselFaellig { get; init; }

    /// <summary>
    /// Bereits bekannter vollständiger Abgang. Damit ist ein abschließender Plan
    /// begrenzt; die weiterhin sichtbare Bewegung zeigt der Verlauf.
    /// </summary>
    public Anlagenabgang? Abgang { get; init; }

    public int WirtschaftsjahrBeginnMonat { get; init; } = 1;

    /// <summary>Letzter abzuschreibender Monat; volles Jahr endet am Wirtschaftsjahrende.</summary>
    public DateTime? EndeMonat { get; init; }
    public DateTime? BeginnMonat { get; init; }
    /// <summary>Erstes kohärentes W-Konto, für einen kleinen backward-only Expand-Marker.</summary>
    public int ZugangJahr { get; init; }
    public int ErstesAfaJahr { get; init; }

    /// <summary>AfA eines Jahres laut Plan; 0 ohne Zeile oder ohne kohärente Sorte.</summary>
    public decimal AbschreibungIm(int jahr) => Zeile(jahr)?.Abschreibung ?? 0m;

    public decimal? BuchwertAmEnde(int jahr)
    {
        // Returns null when the asset is not computable or is asked about before its acquisition
        // year. From the disposal year on, the value is 0 whatever the rows hold.
        if (!Rechenbar || jahr < ZugangJahr) return null;
        if (Abgang is not null && jahr >= Abgang.Wirtschaftsjahr) return 0m;
        // Ereignisbasiert: Ende = zuletzt zugeordnete Jahresrate (nicht Buchwert eines nullt).
        decimal wert = Bemessungsgrundlage;
        // A year without its own row takes the book value of the last earlier row. If no row comes
        // before it, the value is the Bemessungsgrundlage.
        foreach (var zeile in Zeilen)
        {
            if (zeile.Jahr > jahr) break;
            wert = zeile.Buchwert;
        }
        return wert;
    }

    public decimal? BuchwertAmAnfang(int jahr)
    {
        if (!Rechenbar || jahr < ZugangJahr) return null;
        // The opening value in the acquisition year is 0, not the Bemessungsgrundlage.
        if (jahr == ZugangJahr) return 0m;
        return BuchwertAmEnde(jahr - 1);
    }

    /// <summary>Die Monatsraten eines Planjahres – die Quelle der December-IVZ.</summary>
    public IReadOnlyList<(int Monat, decimal Betrag)> Monate(int jahr) =>
        Monate(jahr, Zeile(jahr)?.Abschreibung ?? 0m);

    /// <summary>
    /// Die Monatsteile der Planzeile bei FESTGESETZTEM Jahresbetrag (executive Worksheet):
    /// gleiche Teile je Monat, kaufmännisch, Rest auf die letzten Monate.
    /// Der Plan lebt VOR der Festsetzung; danach sagt die IVZ, was gilt.
    /// </summary>
    public IReadOnlyList<(int Monat, decimal Betrag)> Monate(int jahr, decimal jahresbetrag)
    {
        var zeile = Zeile(jahr);
        // Rows with no months, and Sofortabzug or Staffel rows, are not split into months.
        if (zeile is null || zeile.Monate <= 0
            || zeile.Art is AfaScheibenArt.Sofortabzug or AfaScheibenArt.Staffel)
        {
            return [];
        }
        // Only the first AfA year starts in the month of Beginn. Every later year starts in the
        // fiscal-year start month.
        int von = jahr == ErstesAfaJahr && BeginnMonat.HasValue
            ? BeginnMonat.Value.Month
            : WirtschaftsjahrBeginnMonat;

        // The absolute value is split first and the sign is applied afterwards, so negative
        // amounts split the same way as positive ones.
        decimal vorzeichen = jahresbetrag < 0 ? -1m : 1m;
        // For example, 1000.00 over 12 months gives 100000 hundredths, a base of 8333 and a
        // remainder of 4. The first 8 months get 83.33 and the last 4 get 83.34, which adds back
        // to 1000.00.
        long hundertstel = (long)Math.Round(
            Math.Abs(jahresbetrag) * 100m, 0, MidpointRounding.AwayFromZero);
        long grundteil = hundertstel / zeile.Monate;
        long rest = hundertstel - grundteil * zeile.Monate;
        var liste = new List<(int, decimal)>(zeile.Monate);
        for (int i = 0; i < zeile.Monate; i++)
        {
            bool nachholend = i >= zeile.Monate - rest;
            decimal betrag = vorzeichen * (grundteil + (nachholend ? 1 : 0)) * 0.01m;
            // Months wrap past December. With von = 7, the seventh entry gives (6 + 6) % 12 + 1 =
            // 1, January.
            liste.Add(((von - 1 + i) % 12 + 1, betrag));
        }
        return liste;
    }

    /// <summary>
    /// With duplicate years, only the first matching row counts.
    /// </summary>
    private AbschreibungsplanZeile? Zeile(int jahr)
    {
        foreach (var zeile in Zeilen)
        {
            if (zeile.Jahr == jahr) return zeile;
        }
        return null;
    }
}
