namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Baut den Anlagenspiegel aus dem Anlagenregister. Nichts wird gespeichert: die
/// Spalten werden bei jedem Aufruf aus den Registerzeilen gerechnet.
/// </summary>
public static class AnlagenspiegelBauer
{
    /// <param name="sammelposten">
    /// Vorberechnete Lage der Sammelposten. Wird keine übergeben, berechnet der
    /// Bauer sie selbst.
    /// </param>
    public static Anlagenspiegel Baue(
        IEnumerable<Anlagegut> register,
        int wirtschaftsjahr,
        AfaRegelwerk? regelwerk = null,
        int wirtschaftsjahrBeginnMonat = 1,
        SammelpostenLage? sammelposten = null)
    {
        // A start month outside 1 to 12 falls back to a calendar year instead of throwing, and the
        // result reports this resolved month.
        int beginn = wirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : wirtschaftsjahrBeginnMonat;
        DateTime von = new(wirtschaftsjahr, beginn, 1);
        // Example: 2024 starting in July gives 01.07.2024 to 30.06.2025.
        DateTime bis = von.AddYears(1).AddDays(-1);

        List<AnlagenspiegelZeile> zeilen = new();
        List<AnlagenspiegelAusfall> ausfaelle = new();
        // A null register gives an empty list. Null entries are dropped before the pool
        // calculation sees them.
        List<Anlagegut> alle = register?.Where(g => g is not null).Select(g => g).ToList() ?? new();
        // A pool state that is passed in is used as it is, even if it was built from another
        // register or start month.
        SammelpostenLage lageDerPosten = sammelposten ?? SammelpostenBauer.Baue(alle, regelwerk, beginn);
        // Years for which a pool was actually formed. They separate a pool asset that is covered
        // from one that is missing.
        HashSet<int> poolJahre = new(lageDerPosten.Jahrgaenge.Select(j => j.Wirtschaftsjahr));

        foreach (Anlagegut quelle in alle)
        {
            int zugang = AnlagegutUmwandlung.ZugangJahr(quelle, beginn);
            // Year of the depreciation start, compared against the pool years. Example with start
            // month 7: 15.03.2025 belongs to fiscal year 2024.
            int registerJahr = Wirtschaftsjahres(quelle.AfaBeginn, beginn);
            // A disposal date before the calculation start is ignored here, so the asset counts as
            // not disposed for the year filter.
            int? abgang = quelle.AbgangDatum is { } d && d.Date >= AnlagegutUmwandlung.Rechenbeginn(quelle).Date
                ? Wirtschaftsjahres(d, beginn)
                : null;

            // Assets acquired after this fiscal year do not appear yet.
            if (wirtschaftsjahr < zugang)
            {
                continue;
            }

            // Assets disposed in an earlier year are gone. In the disposal year itself they stay
            // so the disposal can be shown.
            if (abgang is { } jahr && wirtschaftsjahr > jahr)
            {
                continue;
            }

            // Runs only for assets inside the year, so a failure is listed only for the years the
            // asset belongs to.
            AnlagegutUmwandlungsErgebnis ergebnis = AnlagegutUmwandlung.Aus(quelle, beginn, regelwerk);
            if (ergebnis.Grund == AnlagegutUmwandlungsGrund.Privatvermoegen)
            {
                continue;   // gehört nicht ins Betriebsvermögen, also nicht in dieses Verzeichnis.
            }

            if (!ergebnis.Gelungen)
            {
                // GehoertInSammelposten ist nur dann ein Ausfall, wenn sein Jahrgang
                // gar nicht gebildet wurde. Wurde er gebildet, ist das Gut im Posten,
                // dessen Zeile der Bauer erzeugt, und eine zweite Zeile würde die
                // Summe doppelt zählen.
                if (ergebnis.Grund == AnlagegutUmwandlungsGrund.GehoertInSammelposten
                    && poolJahre.Contains(registerJahr))
                {
                    continue;
                }

                // Unbrauchbare oder fehlende Register-/Steuerdaten (leer,
                // Nutzungsdauer fehlt, Verfahren nicht rechenbar, Grenze nicht hinterlegt
                // …) werden dem Nutzer als Ausfall angezeigt statt stillschweigend
                // weggelassen.
                ausfaelle.Add(new AnlagenspiegelAusfall
                {
                    Bezeichnung = quelle.Bezeichnung ?? string.Empty,
                    Anschaffungsdatum = quelle.Anschaffungsdatum,
                    Anschaffungskosten = quelle.Bemessungsgrundlage,
                    Grund = ergebnis.Grund,
                    SammelpostenOhneJahrgang = ergebnis.Grund == AnlagegutUmwandlungsGrund.GehoertInSammelposten,
                    RegisterId = quelle.Id,
                });
                continue;
            }

            // Relies on Gut being set whenever Gelungen is true.
            zeilen.Add(Einzelzeile(quelle, ergebnis.Gut!, wirtschaftsjahr, zugang));
        }

        foreach (SammelpostenJahrgang jahrgang in lageDerPosten.Jahrgaenge)
        {
            // Pool rows come from the pool state, not the register filter. Each pool decides from
            // its own years whether it shows.
            AnlagenspiegelZeile? zeile = Sammelpostenzeile(jahrgang, wirtschaftsjahr);
            if (zeile is not null)
            {
                zeilen.Add(zeile);
            }
        }

        // Stabile, nachvollziehbare Reihenfolge: erst die Anlagengüter nach
        // Anschaffungsdatum, dann die Sammelposten, je nach Bezeichnung und Id.
        List<AnlagenspiegelZeile> sortiert = zeilen
            .OrderBy(z => z.Art == AnlagenspiegelArt.Sammelposten ? 1 : 0)
            .ThenBy(z => z.Anschaffungsdatum ?? DateTime.MaxValue)
            .ThenBy(z => z.Bezeichnung, StringComparer.Ordinal)
            .ThenBy(z => z.RegisterId)
            .ToList();

        // Failures get a fixed order as well, so repeated calls give the same list.
        List<AnlagenspiegelAusfall> ausfaelleSortiert = ausfaelle
            .OrderBy(a => a.Anschaffungsdatum)
            .ThenBy(a => a.Bezeichnung, StringComparer.Ordinal)
            .ThenBy(a => a.RegisterId)
            .ToList();

        return new Anlagenspiegel
        {
            Wirtschaftsjahr = wirtschaftsjahr,
            WirtschaftsjahrBeginnMonat = beginn,
            Von = von,
            Bis = bis,
            Zeilen = sortiert,
            Ausfaelle = ausfaelleSortiert,
        };
    }

    /// <summary>
    /// Eine Spiegelzeile für ein einzelnes Anlagegut. Die Werte sind die Lage <i>zu
    /// diesem</i> Wirtschaftsjahr: der Zugang steht nur im Zugangsjahr, der Buchwert
    /// am Anfang ist dort null, und ein Abgang steht nur im Jahr des Abgangs.
    /// </summary>
    private static AnlagenspiegelZeile Einzelzeile(Anlagegut zeile, AfaAnlagegut gut, int wirtschaftsjahr, int zugangJahr)
    {
        // Null when the asset has no disposal, in which case Abgang stays zero.
        Anlagenabgang? lage = AnlagenabgangRechner.Lage(gut);
        // The plan ends at the disposal, so no slices follow the disposal year.
        IReadOnlyList<AfaScheibe> plan = AfaEreignisFabrik.VerlaufBisAbgang(gut);

        decimal buchwertAnfang = 0M;
        decimal afaImJahr = 0M;
        foreach (AfaScheibe scheibe in plan)
        {
            // Earlier slices are depreciation already taken. Example: base 3,000 with 600 in each
            // of two prior years gives an opening value of 1,800.
            if (scheibe.Wirtschaftsjahr < wirtschaftsjahr)
            {
                buchwertAnfang += scheibe.Betrag;
            }
            else if (scheibe.Wirtschaftsjahr == wirtschaftsjahr)
            {
                afaImJahr += scheibe.Betrag;
            }
        }

        // In the acquisition year the full base is an addition and the opening value is zero, so
        // opening + addition − disposal − depreciation still balances.
        bool imZugangsjahr = zugangJahr == wirtschaftsjahr;

        return new AnlagenspiegelZeile
        {
            Bezeichnung = zeile.Bezeichnung ?? string.Empty,
            Anschaffungsdatum = zeile.Anschaffungsdatum,
            Anschaffungskosten = gut.Anschaffungskosten > 0 ? gut.Anschaffungskosten : gut.Bemessungsgrundlage,
            BuchwertAnfang = imZugangsjahr ? 0M : gut.Bemessungsgrundlage - buchwertAnfang,
            Zugang = imZugangsjahr ? gut.Bemessungsgrundlage : 0M,
            Abgang = lage is not null && lage.Wirtschaftsjahr == wirtschaftsjahr ? lage.Restbuchwert : 0M,
            Afa = afaImJahr,
            Art = AnlagenspiegelArt.Einzelgut,
            RegisterId = zeile.Id,
            QuellBelegId = gut.QuellBelegId,
        };
    }

    /// <summary>
    /// Die Jahreszeile eines Sammelpostens: sein Bestand am Anfang, sein Zugang
    /// (nur im Bildungsjahr) und seine Auflösungsbeträge dieses Jahres.
    ///
    /// Einen Abgang gibt es hier nicht: der Pool fällt erst aus, wenn er vollständig
    /// aufgelöst ist, und dann ist er keine Spiegelzeile mehr.
    /// </summary>
    private static AnlagenspiegelZeile? Sammelpostenzeile(SammelpostenJahrgang jahrgang, int wirtschaftsjahr)
    {
        // Zero or negative dissolution years means no pool was formed.
        if (jahrgang.AufloesungsJahre <= 0)
        {
            return null;   // kein Pool gebildet; es gibt keine Zeile.
        }

        if (wirtschaftsjahr < jahrgang.Wirtschaftsjahr)
        {
            return null;
        }

        // Example: a pool formed in 2022 over 5 years shows from 2022 to 2026 and is gone from
        // 2027.
        if (wirtschaftsjahr >= jahrgang.Wirtschaftsjahr + jahrgang.AufloesungsJahre)
        {
            return null;
        }

        IReadOnlyList<AfaScheibe> plan = SammelpostenRechner.Aufloesung(jahrgang);

        decimal buchwertAnfang = 0M;
        decimal afaImJahr = 0M;
        foreach (AfaScheibe scheibe in plan)
        {
            if (scheibe.Wirtschaftsjahr < wirtschaftsjahr)
            {
                buchwertAnfang += scheibe.Betrag;
            }
            else if (scheibe.Wirtschaftsjahr == wirtschaftsjahr)
            {
                afaImJahr += scheibe.Betrag;
            }
        }

        bool imZugangsjahr = jahrgang.Wirtschaftsjahr == wirtschaftsjahr;

        return new AnlagenspiegelZeile
        {
            Bezeichnung = $"Sammelposten {jahrgang.Wirtschaftsjahr} ({jahrgang.AnzahlGueter} Wirtschaftsgüter)",
            Anschaffungsdatum = null,
            Anschaffungskosten = jahrgang.Summe,
            BuchwertAnfang = imZugangsjahr ? 0M : jahrgang.Summe - buchwertAnfang,
            Zugang = imZugangsjahr ? jahrgang.Summe : 0M,
            Abgang = 0M,
            Afa = afaImJahr,
            Art = AnlagenspiegelArt.Sammelposten,
        };
    }

    /// <summary>
    /// Für ein Kalenderjahr (Beginnmonat 1) ist das Wirtschaftsjahr das Kalenderjahr;
    /// mit abweichendem Beginnmonat gehören die Monate vor dem Beginnmonat noch zum
    /// Wirtschaftsjahr des Vorjahres.
    /// </summary>
    private static int Wirtschaftsjahres(DateTime tag, int beginnMonat)
        => tag.Month < beginnMonat ? tag.Year - 1 : tag.Year;
}
