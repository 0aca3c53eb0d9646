namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Reiner Rechner für die Absetzung für Abnutzung — ohne E/A, ohne Datenbank, ohne
/// Benutzeroberfläche. Er bekommt Anschaffungskosten, Beginn und Nutzungsdauer und gibt
/// pro Wirtschaftsjahr einen Betrag aus.
/// </summary>
/// <remarks>
/// Grundlage ist § 7 EStG:
/// <list type="bullet">
/// <item>Absatz 1 — lineare AfA über die Nutzungsdauer;</item>
/// <item>Absatz 1 Satz 4 — bei einem Anlagegut, das nicht zum Anfang eines
///       Wirtschaftsjahres angeschafft wurde, wird die AfA zeitanteilig berechnet;</item>
/// <item>Absatz 2 — degressive AfA mit dem übergebenen Jahressatz;</item>
/// <item>Absatz 3 — Wechsel von der degressiven zur linearen AfA.</item>
/// </list>
/// Die Nutzungsdauer nimmt der Rechner als Eingabe und prüft sie nicht.
/// </remarks>
public static class AfaRechner
{
    /// <summary>§ 7 Abs. 1 EStG — lineare AfA.</summary>
    public const string Grundlage = "§ 7 Abs. 1 EStG";

    /// <summary>§ 6 Abs. 2 EStG — geringwertige Wirtschaftsgüter.</summary>
    public const string GrundlageGwg = "§ 6 Abs. 2 EStG";

    /// <summary>§ 7 Abs. 2 EStG — degressive AfA.</summary>
    public const string GrundlageDegressiv = "§ 7 Abs. 2 EStG";

    /// <summary>§ 7 Abs. 3 EStG — Wechsel von der degressiven zur linearen AfA.</summary>
    public const string GrundlageWechsel = "§ 7 Abs. 3 EStG";

    /// <summary>§ 7 Abs. 2a EStG — Elektrofahrzeuge.</summary>
    public const string GrundlageElektrofahrzeug = "§ 7 Abs. 2a EStG";

    /// <summary>
    /// Braucht die Methode eine Nutzungsdauer? Noetig fuer die lineare und die
    /// degressive AfA.
    /// </summary>
    public static bool BrauchtNutzungsdauer(AfaMethode methode)
        => methode is AfaMethode.Linear or AfaMethode.Degressiv;

    /// <summary>
    /// Sofortabzug im Anschaffungsjahr — GWG bzw. Sammelposten. Die gesamte
    /// Bemessungsgrundlage wird dem Wirtschaftsjahr der Anschaffung zugeordnet.
    /// </summary>
    /// <param name="beginn">Anschaffungs- bzw. Herstellungsdatum.</param>
    /// <param name="wirtschaftsjahrBeginnMonat">1-12.</param>
    public static IReadOnlyList<AfaScheibe> Sofortabzug(
        decimal bemessungsgrundlage, DateTime beginn, int wirtschaftsjahrBeginnMonat = 1)
    {
        // A non-positive base yields no slice at all rather than a zero-amount slice.
        if (bemessungsgrundlage <= 0m)
            return Array.Empty<AfaScheibe>();

        // An out-of-range start month falls back to January, the same as in every other entry
        // point here.
        var monatBeginn = wirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : wirtschaftsjahrBeginnMonat;
        // A fiscal year is named after the calendar year in which it begins. For example, with a
        // July start, a purchase in March 2024 belongs to fiscal year 2023.
        var jahr = beginn.Month >= monatBeginn ? beginn.Year : beginn.Year - 1;

        return new[]
        {
            new AfaScheibe
            {
                // Monate = 0 marks the slice as whole-year. Schneide keeps such slices intact even
                // in the year of disposal.
                Wirtschaftsjahr = jahr,
                Monate = 0,
                Betrag = bemessungsgrundlage,
                RestbuchwertDanach = 0m,
                Art = AfaScheibenArt.Sofortabzug
            }
        };
    }

    // ------------------------------------------------------------ Abgang im Jahr

    /// <summary>
    /// Verlauf bis zum Abgang des Anlagegutes — die Grundlage fuer den Restbuchwert bei
    /// Abgang/Entnahme/Verkauf. Scheiben vor dem Abgangs-Wirtschaftsjahr bleiben ganz;
    /// im Abgangs-Wirtschaftsjahr bleiben nur Scheiben ohne Monate (Sofortabzug).
    /// </summary>
    /// <param name="verlauf">Verlauf der AfA.</param>
    /// <param name="abgangsWirtschaftsjahr">Wirtschaftsjahr des Abgangs.</param>
    public static IReadOnlyList<AfaScheibe> BisZumAbgang(
        IReadOnlyList<AfaScheibe> verlauf, int abgangsWirtschaftsjahr)
        => Schneide(verlauf, abgangsWirtschaftsjahr, teil: null);

    /// <summary>
    /// Wie <see cref="BisZumAbgang(IReadOnlyList{AfaScheibe},int)"/>, auf Wunsch
    /// zeitanteilig bis zum Abgangsmonat. Die Methode bestimmt, wie sich eine Teilscheibe
    /// rechnet; die Monate werden über die lueckenlose Aneinanderreihung der
    /// Wirtschaftsjahre gezaehlt.
    /// </summary>
    /// <param name="verlauf">Verlauf der AfA.</param>
    /// <param name="beginn">Anschaffungs- bzw. Herstellungsdatum — bestimmt den Monat,
    /// in dem die erste Scheibe begann.</param>
    public static IReadOnlyList<AfaScheibe> BisZumAbgang(
        IReadOnlyList<AfaScheibe> verlauf, DateTime abgangDatum, bool zeitanteilig,
        AfaMethode methode, DateTime beginn, decimal? degressiverSatzProzent,
        int wirtschaftsjahrBeginnMonat)
    {
        var monatBeginn = wirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : wirtschaftsjahrBeginnMonat;
        var abgangsWirtschaftsjahr = EuerPeriode.AusStichtag(abgangDatum, monatBeginn).Wirtschaftsjahr;
        // Without zeitanteilig, the disposal year keeps only zero-month slices, and any monthly
        // slice of that year is dropped.
        TeilscheibenAuftrag? teil = zeitanteilig
            ? new TeilscheibenAuftrag(
                MonatsNummer(abgangDatum.Year, abgangDatum.Month),
                methode, beginn, degressiverSatzProzent, monatBeginn)
            : null;
        // The disposal month counts as a month that ran, because Teilscheibe counts both ends
        // inclusively.
        return Schneide(verlauf, abgangsWirtschaftsjahr, teil);
    }

    private static IReadOnlyList<AfaScheibe> Schneide(
        IReadOnlyList<AfaScheibe> verlauf, int abgangsWirtschaftsjahr, TeilscheibenAuftrag? teil)
    {
        if (verlauf is null || verlauf.Count == 0)
            return Array.Empty<AfaScheibe>();

        var bis = new List<AfaScheibe>(verlauf.Count);
        for (var i = 0; i < verlauf.Count; i++)
        {
            var scheibe = verlauf[i];
            // Earlier fiscal years ran in full before the disposal.
            if (scheibe.Wirtschaftsjahr < abgangsWirtschaftsjahr)
            {
                bis.Add(scheibe);
                continue;
            }
            if (scheibe.Wirtschaftsjahr != abgangsWirtschaftsjahr)
                continue;                                  // spaetere Scheiben: nicht gelaufen

            // When there is no partial request, a monthly slice in the disposal year is left out
            // entirely.
            if (scheibe.Monate == 0)
                bis.Add(scheibe);                          // Sofortabzug — ganze Scheibe
            else if (teil is not null)
            {
                var teilscheibe = Teilscheibe(verlauf, i, teil.Value);
                if (teilscheibe is not null)
                    bis.Add(teilscheibe);
            }
        }
        return bis;
    }

    private static AfaScheibe? Teilscheibe(
        IReadOnlyList<AfaScheibe> verlauf, int index, TeilscheibenAuftrag teil)
    {
        var scheibe = verlauf[index];
        var ersterMonat = ErsterMonatDerScheibe(verlauf, index, teil.Beginn, teil.BeginnMonat);
        // Both ends count. A slice starting in March with disposal in June gives 4 months.
        var monate = teil.AbgangMonat - ersterMonat + 1;
        if (monate <= 0)
            return null;                                   // Abgang vor der Scheibe
        // Disposal at or after the slice's last month keeps the slice unchanged.
        if (monate >= scheibe.Monate)
            return scheibe;                                // Abgang nach dem Ende der Scheibe

        var betrag = TeilBetrag(verlauf, index, monate, teil.Methode, teil.DegressiverSatzProzent);
        // A null or zero amount from an unsupported method or missing rate produces no slice
        // instead of a zero slice.
        if (betrag is not > 0m)
            return null;
        // Nie mehr ist gelaufen, als die Scheibe war.
        var ausgewiesen = Math.Min(betrag.Value, scheibe.Betrag);
        return new AfaScheibe
        {
            Wirtschaftsjahr = scheibe.Wirtschaftsjahr,
            Monate = monate,
            Betrag = ausgewiesen,
            RestbuchwertDanach = scheibe.RestbuchwertDanach + scheibe.Betrag - ausgewiesen,
            Art = scheibe.Art
        };
    }

    /// <summary>
    /// Anteil einer Teilscheibe. Linear: die Bemessungsgrundlage zeitanteilig über die
    /// gesamte Nutzungsdauer. Degressiv: Restwert × Satz zeitanteilig; nach dem Wechsel
    /// der Restwert linear über die verbleibenden Monate.
    /// </summary>
    private static decimal? TeilBetrag(
        IReadOnlyList<AfaScheibe> verlauf, int index, int monate, AfaMethode methode,
        decimal? satz)
    {
        var scheibe = verlauf[index];
        // This is the book value at the start of this slice.
        var restwert = scheibe.RestbuchwertDanach + scheibe.Betrag;

        switch (methode)
        {
            case AfaMethode.Linear:
            {
                // The base is taken from the first slice. That only holds if the list begins at
                // acquisition.
                var bemessungsgrundlage = verlauf[0].RestbuchwertDanach + verlauf[0].Betrag;
                // In a linear schedule, the sum of all months equals the useful life. For example,
                // 12000 over 36 months with 5 months run gives 1666.67.
                var gesamt = 0;
                foreach (var s in verlauf)
                    gesamt += s.Monate;
                return gesamt <= 0
                    ? restwert
                    : Math.Round(
                        bemessungsgrundlage * monate / (decimal)gesamt,
                        2, MidpointRounding.AwayFromZero);
            }

            case AfaMethode.Degressiv:
            {
                if (satz is not { } s)
                    return null;
                // Before the switch: 10000 at 25 % for 4 months gives 833.33.
                if (scheibe.Art == AfaScheibenArt.Degressiv)
                    return Math.Round(
                        restwert * s / 100m * monate / 12m,
                        2, MidpointRounding.AwayFromZero);

                // Nach dem Wechsel gilt der lineare Betrag des aktuellen Restwerts
                // über die bis zum Nutzungsdauerende verbleibenden Monate — § 7 Abs. 3.
                var restmonate = 0;
                // Remaining months include this slice's own months. For example, 6000 with 24
                // remaining months and 6 months run gives 1500.
                for (var i = index; i < verlauf.Count; i++)
                    restmonate += verlauf[i].Monate;
                return restmonate <= 0
                    ? restwert
                    : Math.Round(
                        restwert * monate / restmonate,
                        2, MidpointRounding.AwayFromZero);
            }

            // Methods without a partial rule give null, so the disposal-year slice is dropped.
            default:
                return null;
        }
    }

    /// <summary>
    /// Monat, in dem eine Scheibe beginnt. Spaetere Scheiben beginnen am Anfang ihres
    /// Wirtschaftsjahres; die erste Scheibe im Erwerbsmonat, wenn dieser in ihr
    /// Wirtschaftsjahr faellt.
    /// </summary>
    private static int ErsterMonatDerScheibe(
        IReadOnlyList<AfaScheibe> verlauf, int index, DateTime beginn, int beginnMonat)
    {
        var scheibe = verlauf[index];
        // A fiscal year starts in its own named calendar year at beginnMonat, consistent with the
        // naming used in Sofortabzug.
        var wirtschaftsjahrBeginn = MonatsNummer(scheibe.Wirtschaftsjahr, beginnMonat);
        if (index > 0)
            return wirtschaftsjahrBeginn;
        var erwerb = EuerPeriode.AusStichtag(beginn, beginnMonat);
        // If the acquisition falls outside the first slice's fiscal year, the count starts at the
        // beginning of that fiscal year.
        if (erwerb.Wirtschaftsjahr != scheibe.Wirtschaftsjahr)
            return wirtschaftsjahrBeginn;
        return MonatsNummer(beginn.Year, beginn.Month);
    }

    /// <summary>
    /// This is a continuous month count, so differences span year boundaries. For example, Nov 2023
    /// to Feb 2024 is 24287 to 24290, a difference of 3.
    /// </summary>
    private static int MonatsNummer(int jahr, int monat)
        => jahr * 12 + (monat - 1);

    /// <summary>Buchwert nach der letzten Scheibe des Verlaufs.</summary>
    public static decimal Restbuchwert(
        decimal bemessungsgrundlage, IReadOnlyList<AfaScheibe> verlauf)
        => verlauf is null || verlauf.Count == 0
            ? bemessungsgrundlage
            : verlauf[^1].RestbuchwertDanach;

    // ------------------------------------------------------------ Lineare AfA

    /// <summary>
    /// § 7 Abs. 1 EStG. Die Jahres-AfA wird monatsgenau auf den Cent gerundet, der
    /// letzte Betrag schliesst die Rundungsdifferenz so, dass die Scheiben genau bis zum
    /// Restbuchwert 0 laufen.
    /// </summary>
    public static IReadOnlyList<AfaScheibe> Linear(
        decimal bemessungsgrundlage, DateTime beginn, int nutzungsdauerMonate,
        int wirtschaftsjahrBeginnMonat = 1)
    {
        // Invalid duration or base gives an empty list rather than an exception.
        if (nutzungsdauerMonate <= 0 || bemessungsgrundlage <= 0m)
            return Array.Empty<AfaScheibe>();

        var monateJeJahr = MonateJeWirtschaftsjahr(beginn, nutzungsdauerMonate, wirtschaftsjahrBeginnMonat);
        var wirtschaftsjahre = monateJeJahr.wirtschaftsjahre;
        var monate = monateJeJahr.monate;

        var scheiben = new List<AfaScheibe>(wirtschaftsjahre.Count);
        var kumuliert = 0m;
        // Every slice except the last is rounded on its own. 1000 over 36 full-year months gives
        // 333.33, 333.33 and then 333.34 as the remainder.
        for (var i = 0; i < wirtschaftsjahre.Count; i++)
        {
            // Schluss-Scheibe nimmt den Restbuchwert auf und beendet die Nutzungsdauer.
            var betrag = (i == wirtschaftsjahre.Count - 1)
                ? bemessungsgrundlage - kumuliert
                : Math.Round(
                    bemessungsgrundlage * monate[i] / (decimal)nutzungsdauerMonate,
                    2, MidpointRounding.AwayFromZero);
            kumuliert += betrag;
            scheiben.Add(new AfaScheibe
            {
                Wirtschaftsjahr = wirtschaftsjahre[i],
                Monate = monate[i],
                Betrag = betrag,
                RestbuchwertDanach = bemessungsgrundlage - kumuliert
            });
        }
        return scheiben;
    }

    // ------------------------------------------------------- Degressive AfA

    /// <summary>
    /// § 7 Abs. 2 EStG — geometrisch-degressiv: in jedem Wirtschaftsjahr
    /// <c>restwert × satz × monate / 12</c>, zeitanteilig im Erwerbsjahr. Ist
    /// <paramref name="wechselLinearAb"/> gesetzt, wechselt die AfA von diesem
    /// Wirtschaftsjahr an auf die lineare AfA des Restwerts (§ 7 Abs. 3 EStG).
    /// </summary>
    public static IReadOnlyList<AfaScheibe> Degressiv(
        decimal bemessungsgrundlage, DateTime beginn, int nutzungsdauerMonate,
        decimal satzProzent, int? wechselLinearAb, int wirtschaftsjahrBeginnMonat = 1)
    {
        // A missing or non-positive rate gives no schedule.
        if (nutzungsdauerMonate <= 0 || bemessungsgrundlage <= 0m || satzProzent <= 0m)
            return Array.Empty<AfaScheibe>();

        var monateJeJahr = MonateJeWirtschaftsjahr(beginn, nutzungsdauerMonate, wirtschaftsjahrBeginnMonat);
        var wirtschaftsjahre = monateJeJahr.wirtschaftsjahre;
        var monate = monateJeJahr.monate;

        var scheiben = new List<AfaScheibe>(wirtschaftsjahre.Count);
        var restwert = bemessungsgrundlage;
        var restmonate = nutzungsdauerMonate;
        for (var i = 0; i < wirtschaftsjahre.Count; i++)
        {
            var wj = wirtschaftsjahre[i];
            var monateImWj = monate[i];
            // The switch applies from wechselLinearAb onward, inclusive. Those slices are marked
            // Linear, which TeilBetrag relies on.
            var gewechselt = wechselLinearAb.HasValue && wj >= wechselLinearAb.Value;
            // The last fiscal year always takes the whole residual, so the schedule ends at book
            // value 0.
            var betrag = (i == wirtschaftsjahre.Count - 1)
                ? restwert
                : gewechselt
                    ? LinearAufRestwert(restwert, monateImWj, restmonate)
                    : DegressiverBetrag(restwert, satzProzent, monateImWj);
            // The cap keeps the book value from going negative when a rounded amount overshoots.
            if (betrag > restwert) betrag = restwert;

            restwert -= betrag;
            // This is decremented after use, so at each year restmonate still includes that year's
            // own months.
            restmonate -= monateImWj;
            scheiben.Add(new AfaScheibe
            {
                Wirtschaftsjahr = wj,
                Monate = monateImWj,
                Betrag = betrag,
                RestbuchwertDanach = restwert,
                Art = gewechselt ? AfaScheibenArt.Linear : AfaScheibenArt.Degressiv
            });
        }
        return scheiben;
    }

    /// <summary>
    /// Wirtschaftsjahr des Wechsels von der degressiven zur linearen AfA — das erste, in
    /// dem der lineare Betrag des Restwerts den degressiven Betrag erreicht
    /// (§ 7 Abs. 3 EStG). <c>null</c>, wenn das in keinem Wirtschaftsjahr der Fall ist.
    /// </summary>
    public static int? WechselVorschlag(
        decimal bemessungsgrundlage, DateTime beginn, int nutzungsdauerMonate,
        decimal satzProzent, int wirtschaftsjahrBeginnMonat = 1)
    {
        if (nutzungsdauerMonate <= 0 || bemessungsgrundlage <= 0m || satzProzent <= 0m)
            return null;

        var monateJeJahr = MonateJeWirtschaftsjahr(beginn, nutzungsdauerMonate, wirtschaftsjahrBeginnMonat);
        var wirtschaftsjahre = monateJeJahr.wirtschaftsjahre;
        var monate = monateJeJahr.monate;

        var restwert = bemessungsgrundlage;
        var restmonate = nutzungsdauerMonate;
        for (var i = 0; i < wirtschaftsjahre.Count; i++)
        {
            var monateImWj = monate[i];
            var degressiv = DegressiverBetrag(restwert, satzProzent, monateImWj);
            // This uses the same rounding and the same month split as Degressiv, so the suggestion
            // matches the schedule Degressiv would produce.
            if (LinearAufRestwert(restwert, monateImWj, restmonate) >= degressiv)
                return wirtschaftsjahre[i];
            // The residual advances by the degressive amount, capped at the residual itself, just
            // as in Degressiv.
            restwert -= Math.Min(degressiv, restwert);
            restmonate -= monateImWj;
        }
        return null;
    }

    // --------------------------------------------------------- Staffelsätze

    /// <summary>
    /// § 7 Abs. 2a EStG — Staffel für Elektrofahrzeuge: vom Wirtschaftsjahr der Anschaffung
    /// an je Wirtschaftsjahr ein Satz aus <c>ElektrofahrzeugStaffel.Saetze</c> auf die
    /// Bemessungsgrundlage; der letzte Zeitraum nimmt den Restwert auf.
    /// </summary>
    public static IReadOnlyList<AfaScheibe> ElektrofahrzeugStaffel(
        decimal bemessungsgrundlage, DateTime beginn, int wirtschaftsjahrBeginnMonat = 1)
    {
        if (bemessungsgrundlage <= 0m)
            return Array.Empty<AfaScheibe>();

        var monatBeginn = wirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : wirtschaftsjahrBeginnMonat;
        // The staffel starts in the fiscal year of acquisition, whatever the month within it.
        var jahr = beginn.Month >= monatBeginn ? beginn.Year : beginn.Year - 1;

        // Fully qualified because inside this method the simple name would bind to the method
        // itself.
        var saetze = global::BribeRio.SharedModels.Tax.Euer.ElektrofahrzeugStaffel.Saetze;
        var scheiben = new List<AfaScheibe>(saetze.Count);
        var restwert = bemessungsgrundlage;
        // Each rate applies to the original base, not the residual. For example, 40000 at 40 %
        // gives 16000.
        for (var i = 0; i < saetze.Count; i++)
        {
            // Der letzte Zeitraum schließt die Rundungsdifferenz und stellt den Restbuchwert auf 0.
            var betrag = (i == saetze.Count - 1)
                ? restwert
                : Math.Round(bemessungsgrundlage * saetze[i] / 100m, 2, MidpointRounding.AwayFromZero);
            // The cap stops the book value from going negative if the rates add up to more than
            // 100 %.
            if (betrag > restwert) betrag = restwert;
            restwert -= betrag;

            scheiben.Add(new AfaScheibe
            {
                Wirtschaftsjahr = jahr + i,
                Monate = 0,                     // § 7 Abs. 2a: die Staffel gilt je Jahr
                Betrag = betrag,
                RestbuchwertDanach = restwert,
                Art = AfaScheibenArt.Staffel
            });
        }
        return scheiben;
    }

    /// <summary>Degressiver Betrag: Restwert × Jahressatz, zeitanteilig nach Monaten.</summary>
    private static decimal DegressiverBetrag(decimal restwert, decimal satzProzent, int monate)
        => Math.Round(restwert * satzProzent * monate / 1200m, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// No remaining months means the whole residual is written off at once.
    /// </summary>
    private static decimal LinearAufRestwert(decimal restwert, int monate, int restmonate)
        => restmonate <= 0
            ? restwert
            : Math.Round(restwert * monate / (decimal)restmonate, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Zerlegt die Nutzungsdauer (Anschaffungsmonat = 1. Monat) in Wirtschaftsjahre —
    /// jeder Listeneintrag ist ein Wirtschaftsjahr, der Parallelwert ist die Zahl der
    /// Monate darin (1 bis 12).
    /// </summary>
    private static (List<int> wirtschaftsjahre, List<int> monate) MonateJeWirtschaftsjahr(
        DateTime beginn, int nutzungsdauerMonate, int wirtschaftsjahrBeginnMonat)
    {
        var monatBeginn = wirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : wirtschaftsjahrBeginnMonat;
        // The day is dropped, so the acquisition month always counts in full.
        var start = new DateTime(beginn.Year, beginn.Month, 1);

        var wirtschaftsjahre = new List<int>();
        var monate = new List<int>();
        // Months are summed per fiscal year. With a July start and a purchase in Nov 2023 over 12
        // months, this gives 2023 with 8 months and 2024 with 4 months.
        for (var i = 0; i < nutzungsdauerMonate; i++)
        {
            var monat = start.AddMonths(i);
            var wirtschaftsjahr = monat.Month >= monatBeginn ? monat.Year : monat.Year - 1;
            if (wirtschaftsjahre.Count == 0 || wirtschaftsjahre[^1] != wirtschaftsjahr)
            {
                wirtschaftsjahre.Add(wirtschaftsjahr);
                monate.Add(0);
            }
            monate[^1]++;
        }
        return (wirtschaftsjahre, monate);
    }

    /// <summary>
    /// Carries the inputs needed for a partial disposal-year slice through Schneide.
    /// </summary>
    private readonly record struct TeilscheibenAuftrag(
        int AbgangMonat, AfaMethode Methode, DateTime Beginn,
        decimal? DegressiverSatzProzent, int BeginnMonat);
}
