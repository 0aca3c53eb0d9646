namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Baut den <em>Zeitstrahl der AfA</em> eines Anlageguts aus seinem
/// Verfahren als zeitgestempelte EÜR-Ereignisse.
/// </summary>
/// <remarks>
/// <para>
/// Jede jährliche Scheibe wird zu einem <see cref="EuerTaxEvent"/>, das
/// <see cref="EuerFieldKey.Depreciation"/> <b>nicht zahlwirksam</b> füllt
/// (Zahlbetrag 0, unbar).
/// </para>
/// <para>
/// <b>Herkunft: <see cref="ZeitachsenHerkunft.Berechnung"/>.</b> Die Scheiben
/// kommen aus der bestehenden <see cref="AfaRechner"/>-Familie; diese Fabrik
/// <em>baut darauf auf</em>, berechnet nichts neu.
/// </para>
/// <para>
/// <b>Datum der Scheibe.</b> Das Ende des Wirtschaftsjahres
/// (<see cref="LetzterTagDesWirtschaftsjahres"/>), bei zeitanteiligem
/// <b>Abgang im Wirtschaftsjahr</b> stattdessen das <b>Abgangsdatum</b>.
/// </para>
/// </remarks>
public static class AfaEreignisFabrik
{
    /// <summary>Die Scheiben eines Anlageguts über seine volle Nutzung.</summary>
    public static System.Collections.Generic.IReadOnlyList<AfaScheibe> Verlauf(AfaAnlagegut gut)
    {
        // A null asset yields an empty run instead of throwing, and the two methods below rely on
        // that.
        if (gut is null)
        {
            return System.Array.Empty<AfaScheibe>();
        }

        // A start month outside 1..12 falls back to January, so the fiscal year matches the
        // calendar year. VerlaufBisAbgang and FuerZeitraum repeat this clamp so that all three
        // agree on the year boundaries.
        int beginnMonat = gut.WirtschaftsjahrBeginnMonat is < 1 or > 12
            ? 1
            : gut.WirtschaftsjahrBeginnMonat;

        // Degressive depreciation without a stored rate yields no slices. Sammelposten and unknown
        // methods also land in the default arm, so they have no slices here.
        return gut.Methode switch
        {
            AfaMethode.Linear => AfaRechner.Linear(
                gut.Bemessungsgrundlage, gut.Beginn, gut.NutzungsdauerMonate, beginnMonat),
            AfaMethode.GeringwertigesWirtschaftsgut => AfaRechner.Sofortabzug(
                gut.Bemessungsgrundlage, gut.Beginn, beginnMonat),
            AfaMethode.Degressiv => gut.DegressiverSatzProzent is decimal satz
                ? AfaRechner.Degressiv(
                    gut.Bemessungsgrundlage, gut.Beginn, gut.NutzungsdauerMonate,
                    satz, gut.WechselLinearAb, beginnMonat)
                : System.Array.Empty<AfaScheibe>(),
            AfaMethode.Elektrofahrzeug => AfaRechner.ElektrofahrzeugStaffel(
                gut.Bemessungsgrundlage, gut.Beginn, beginnMonat),
            _ => System.Array.Empty<AfaScheibe>(),
        };
    }

    /// <summary>
    /// Die Scheiben bis zum Abgang — mit der zeitanteiligen Abgangsscheibe
    /// (§7 Abs. 1 S. 4 EStG).
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<AfaScheibe> VerlaufBisAbgang(AfaAnlagegut gut)
    {
        if (gut is null)
        {
            return System.Array.Empty<AfaScheibe>();
        }

        var scheiben = Verlauf(gut);

        // Without a disposal date the full run is returned as is, even if AbgangZeitanteilig is
        // set.
        if (gut.AbgangDatum is null)
        {
            return scheiben;
        }

        int beginnMonat = gut.WirtschaftsjahrBeginnMonat is < 1 or > 12
            ? 1
            : gut.WirtschaftsjahrBeginnMonat;

        // Only the degressive method passes its rate on; every other method passes null.
        return AfaRechner.BisZumAbgang(
            scheiben,
            gut.AbgangDatum.Value,
            gut.AbgangZeitanteilig,
            gut.Methode,
            gut.Beginn,
            gut.Methode == AfaMethode.Degressiv ? gut.DegressiverSatzProzent : null,
            beginnMonat);
    }

    /// <summary>
    /// Die Scheiben eines Anlageguts, die in den EÜR-Zeitraum von–bis fallen,
    /// als zeitgestempelte Ereignisse.
    /// </summary>
    /// <param name="gut">Das Anlagegut mit seinem gewählten Verfahren.</param>
    /// <param name="von">Beginn des Zeitraums (einschließlich).</param>
    /// <param name="bis">Ende des Zeitraums (einschließlich).</param>
    /// <returns>
    /// Je Scheibe im Zeitraum ein Ereignis. <c>Komponenten[0]</c> trägt
    /// <see cref="EuerFieldKey.Depreciation"/> mit negativem Betrag, das Datum
    /// ist die <see cref="EuerTaxEvent.TaxCashFlowDate"/>.
    /// </returns>
    public static System.Collections.Generic.IReadOnlyList<EuerTaxEvent> FuerZeitraum(
        AfaAnlagegut gut,
        System.DateTime von,
        System.DateTime bis)
    {
        // An inverted range gives no events. Both bounds are compared by date only, so the time of
        // day never matters.
        if (gut is null || von.Date > bis.Date)
        {
            return System.Array.Empty<EuerTaxEvent>();
        }

        int beginnMonat = gut.WirtschaftsjahrBeginnMonat is < 1 or > 12
            ? 1
            : gut.WirtschaftsjahrBeginnMonat;

        var scheiben = VerlaufBisAbgang(gut);

        // Only a pro-rata disposal moves a slice onto the disposal date. Without it this stays
        // null, the comparison below is false, and every slice is dated to its fiscal year end.
        int? abgangswirtschaftsjahr = gut.AbgangDatum is { } abgang && gut.AbgangZeitanteilig
            ? EuerPeriode.AusStichtag(abgang, beginnMonat).Wirtschaftsjahr
            : null;

        var ereignisse = new System.Collections.Generic.List<EuerTaxEvent>();

        // A slice in the disposal year with zero months keeps the year-end date, not the disposal
        // date.
        foreach (var scheibe in scheiben)
        {
            // Die Abgangsscheibe liegt am Abgangsdatum, die übrigen am
            // Periodenende ihres Wirtschaftsjahres.
            System.DateTime datum = scheibe.Wirtschaftsjahr == abgangswirtschaftsjahr && scheibe.Monate > 0
                ? gut.AbgangDatum!.Value.Date
                : LetzterTagDesWirtschaftsjahres(scheibe.Wirtschaftsjahr, beginnMonat);

            // Nur Scheiben innerhalb des Zeitraums.
            if (datum.Date < von.Date || datum.Date > bis.Date)
            {
                // A slice outside the range is skipped whole, never split. It counts in full in
                // the period that holds its date.
                continue;
            }

            ereignisse.Add(new EuerTaxEvent
            {
                Quelle = BribeRio.SharedModels.Buchhaltung.EuerVorgangQuelle.Beleg,
                QuelleId = gut.QuellBelegId,
                Nummer = gut.QuellBelegId,
                Text = gut.Bezeichnung,
                TaxCashFlowDate = datum,
                Herkunft = ZeitachsenHerkunft.Berechnung,
                Periode = EuerPeriode.AusStichtag(datum, beginnMonat),
                Zahlbetrag = 0m,
                IstUnbar = true, // AfA ist nicht zahlungswirksam
                Komponenten = new[]
                {
                    new EuerTaxComponent
                    {
                        // The slice amount is negated so depreciation lowers profit: a slice of
                        // 1,200 becomes Betrag -1,200 on a payment of 0.
                        Feld = EuerFieldKey.Depreciation,
                        Betrag = -scheibe.Betrag,
                        Gewinnwirksam = true,
                        Grundlage = GrundlageFuer(gut, scheibe),
                    },
                },
            });
        }

        return ereignisse;
    }

    /// <summary>
    /// Die Rechtsgrundlage je Scheibenart: eine einzelne Jahresscheibe für §7
    /// Abs. 1, die Sofortabsetzung für §6 Abs. 2, die Staffel für §7 Abs. 2a.
    /// </summary>
    private static string GrundlageFuer(AfaAnlagegut gut, AfaScheibe scheibe) => gut.Methode switch
    {
        AfaMethode.GeringwertigesWirtschaftsgut => "§ 6 Abs. 2 EStG",
        AfaMethode.Elektrofahrzeug => "§ 7 Abs. 2a EStG",
        AfaMethode.Degressiv => scheibe.Art == AfaScheibenArt.Degressiv
            ? "§ 7 Abs. 2 EStG"
            : "§ 7 Abs. 3 EStG",
        _ => "§ 7 Abs. 1 EStG",
    };

    /// <summary>
    /// Der letzte Tag des Wirtschaftsjahres, das im Monat
    /// <paramref name="beginnMonat"/> des Jahres <paramref name="wirtschaftsjahr"/> beginnt.
    /// </summary>
    private static System.DateTime LetzterTagDesWirtschaftsjahres(int wirtschaftsjahr, int beginnMonat)
    {
        // The year is labelled by the calendar year it starts in. For 2024 with start month 7 this
        // gives 1 Jul 2024 to 30 Jun 2025; with start month 1 it gives 31 Dec 2024.
        var start = new System.DateTime(wirtschaftsjahr, beginnMonat, 1);
        var ende = start.AddYears(1);
        return ende.AddDays(-1);
    }
}
