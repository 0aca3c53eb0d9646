using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Die Anlagenbuchungen als Buchungszeilen: pro Buchung ein Konto, eine Buchungsart
/// und ein Betrag, datiert auf Jahr und Monat. Die Konten folgen dem gewählten
/// SKR03/SKR04; reine Sachkonten, ohne Debitor oder Kreditor.
/// </summary>
public sealed record AnlagenMonatsbuchung(long AnlageId, string Bezeichnung, int Jahr,
    int Monat, AnlagenBuchungsArt Art, string Konto, decimal Betrag);

/// <summary>
/// Baut die monatlichen Anlagenbuchungen aus dem Anlagenverzeichnis. Die Abschreibungen
/// werden auf die Monate des Wirtschaftsjahres verteilt, die Abgänge stehen am
/// Abgangsmonat; die Gegenkonten unterscheiden Buchgewinn und Buchverlust.
/// </summary>
public static class AnlagenMonatsbuchungen
{
    public static IReadOnlyList<AnlagenMonatsbuchung> Fuer(
        IReadOnlyList<Anlagegut> register, AnlagenEuerQuelleErgebnis quelle,
        int wirtschaftsjahr, AfaRegelwerk regelwerk, int wirtschaftsjahrBeginnMonat,
        Kontenrahmen rahmen)
    {
        ArgumentNullException.ThrowIfNull(quelle);
        ArgumentNullException.ThrowIfNull(regelwerk);
        PruefeRahmen(rahmen);
        // An out-of-range start month falls back to 1, so the fiscal year then runs with the
        // calendar year.
        var beginn = wirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : wirtschaftsjahrBeginnMonat;

        // Die Registerzeilen ohne leere Einträge, in Registerfolge.
        var guter = (register ?? Array.Empty<Anlagegut>())
            .Where(z => z is not null)
            .ToList();
        // Die nicht rechenbaren Güter der Quelle werden übersprungen.
        var nichtBuchbar = new HashSet<Anlagegut>(
            quelle.NichtRechenbar.Select(n => n.Anlage),
            ReferenceEqualityComparer.Instance);

        // Der Abgang je Rechenträger der Quelle.
        var abgaengeJeTraeger = AbgaengeJeTraeger(quelle);

        // Die AfA je Register-Einzelgut im Wirtschaftsjahr aus dem Anlagenspiegel.
        var afaImJahr = AnlagenspiegelBauer
            .Baue(guter, wirtschaftsjahr, regelwerk, beginn, quelle.Sammelposten)
            .Zeilen
            .Where(z => z.Art == AnlagenspiegelArt.Einzelgut)
            .GroupBy(z => z.RegisterId)
            .ToDictionary(g => g.Key, g => g.First().Afa);

        var jahre = quelle.Sammelposten.Jahrgaenge
            .Select(j => j.Wirtschaftsjahr)
            .ToHashSet();

        // Die Sammelpostenmitglieder, deren Jahrgang die Quelle führt, mit ihrem
        // Rang im Register.
        var sammelposten = new List<(int Jahr, int Rang, Anlagegut Mitglied)>();

        var buchungen = new List<AnlagenMonatsbuchung>();
        var rechenbareTraeger = 0;
        for (var index = 0; index < guter.Count; index++)
        {
            var zeile = guter[index];
            // The set compares by reference, so only the very instance the source marked is
            // skipped. It uses up no carrier.
            if (nichtBuchbar.Contains(zeile))
            {
                continue;
            }

            if (zeile.Methode == AfaMethode.Sammelposten)
            {
                // Das Mitglied mit seinem Jahrgang und seinem Registerrang.
                var lage = SammelpostenBauer.Baue([zeile], regelwerk, beginn);
                // Built alone, a member forms one vintage. It is kept only if the source carries
                // that vintage year.
                if (lage.Jahrgaenge.Count == 1 && jahre.Contains(lage.Jahrgaenge[0].Wirtschaftsjahr))
                {
                    sammelposten.Add((lage.Jahrgaenge[0].Wirtschaftsjahr, index, zeile));
                }

                continue;
            }

            var plan = AbschreibungsplanBauer.Plan(zeile, regelwerk, wirtschaftsjahr + 1, beginn);
            // A non-computable plan is skipped before a carrier is taken, so it uses up none.
            if (!plan.Rechenbar)
            {
                continue;
            }
            // The source's carriers are used up in register order, one per computable item that is
            // not a pool item. An extra register item throws here, and a leftover carrier throws
            // after the loop.
            if (rechenbareTraeger >= quelle.Rechentraeger.Count)
            {
                throw Unpassend();
            }
            var traeger = quelle.Rechentraeger[rechenbareTraeger++];
            if (!GleicherTraeger(zeile, plan, traeger))
            {
                throw Unpassend();
            }

            var bezeichnung = zeile.Bezeichnung ?? string.Empty;
            // A missing or zero depreciation amount books nothing, but a disposal is still booked
            // below.
            if (afaImJahr.TryGetValue(zeile.Id, out var afa) && afa != 0)
            {
                // Das Konto nach der Methode des Rechenträgers; Fahrzeuge laufen auf
                // das Fahrzeugkonto.
                var konto = Konto(AnlagenBuchungsArt.Abschreibung, traeger.Methode, rahmen,
                    fahrzeug: AnlagenKlassen.IstFahrzeug(zeile));
                foreach (var (byear, bmonth, betrag) in Abschreibung(plan, traeger, afa, wirtschaftsjahr, beginn))
                {
                    Buche(buchungen, zeile.Id, bezeichnung, byear, bmonth,
                        AnlagenBuchungsArt.Abschreibung, konto, betrag);
                }
            }
            // Only a disposal dated in this fiscal year is booked.
            if (abgaengeJeTraeger.TryGetValue(traeger, out var abgang)
                && abgang.Wirtschaftsjahr == wirtschaftsjahr)
            {
                BucheAbgang(buchungen, zeile.Id, bezeichnung, abgang, rahmen);
            }
        }
        // Fewer computable items than carriers means the register and the source do not match, so
        // this throws.
        if (rechenbareTraeger != quelle.Rechentraeger.Count)
        {
            throw Unpassend();
        }

        // Je Jahrgang die Mitglieder in Registerfolge, zugeordnet den Deckungsträgern
        // der Quelle in deren Reihenfolge.
        var nachJahrgang = sammelposten.OrderBy(m => m.Jahr).ThenBy(m => m.Rang).ToList();
        var deckung = quelle.Sammelposten.Deckungstraeger;
        // Members are paired with the coverage carriers by position after sorting by vintage year
        // and then register rank. The counts must be equal or this throws.
        if (nachJahrgang.Count != deckung.Count)
        {
            throw Unpassend();
        }
        for (var index = 0; index < nachJahrgang.Count; index++)
        {
            var mitglied = nachJahrgang[index].Mitglied;
            var traeger = deckung[index];
            if (!GleichesMitglied(mitglied, traeger))
            {
                throw Unpassend();
            }
            if (abgaengeJeTraeger.TryGetValue(traeger, out var abgang)
                && abgang.Wirtschaftsjahr == wirtschaftsjahr)
            {
                BucheAbgang(buchungen, mitglied.Id, mitglied.Bezeichnung ?? string.Empty, abgang, rahmen);
            }
        }

        var konasp = Konto(AnlagenBuchungsArt.Sammelposten, AfaMethode.Sammelposten, rahmen);
        foreach (var jahrgang in quelle.Sammelposten.Jahrgaenge)
        {
            // Die AfA des Jahrgangs im Wirtschaftsjahr aus einem Anlagenspiegel, der
            // nur diesen Jahrgang enthält.
            var lage = new SammelpostenLage { Jahrgaenge = [jahrgang] };
            var spiegel = AnlagenspiegelBauer.Baue([], wirtschaftsjahr, regelwerk, beginn, lage);
            var posten = spiegel.Zeilen
                .SingleOrDefault(z => z.Art == AnlagenspiegelArt.Sammelposten);
            // A vintage with no depreciation in this year gets no bookings.
            if (posten is null || posten.Afa == 0)
            {
                continue;
            }
            // Die Buchungen des Jahrgangs tragen das Mitglied mit dem frühesten
            // Anschaffungsdatum, bei Gleichstand das mit der kleinsten Id; verteilt
            // auf die zwölf Monate des Wirtschaftsjahres.
            var probe = nachJahrgang
                .Where(m => m.Jahr == jahrgang.Wirtschaftsjahr)
                .Select(m => m.Mitglied)
                .OrderBy(m => m.Anschaffungsdatum)
                .ThenBy(m => m.Id)
                .FirstOrDefault();
            var anfang = new DateTime(wirtschaftsjahr, beginn, 1);
            // Pool depreciation is spread evenly over all twelve months, whatever the acquisition
            // months were.
            foreach (var (byear, bmonth, betrag) in GleicheTeile(posten.Afa, Monate(anfang, anfang.AddMonths(11))))
            {
                // If no register member belongs to the vintage, the bookings carry AnlageId 0.
                Buche(buchungen, probe?.Id ?? 0, posten.Bezeichnung, byear, bmonth,
                    AnlagenBuchungsArt.Sammelposten, konasp, betrag);
            }
        }

        // The result is sorted by year, month, enum order of the booking type, and then asset id.
        return buchungen
            .OrderBy(b => b.Jahr)
            .ThenBy(b => b.Monat)
            .ThenBy(b => b.Art)
            .ThenBy(b => b.AnlageId)
            .ToList();
    }

    /// <summary>
    /// Das Konto je Buchungsart und Rahmen: die AfA je Methode, der Sammelposten, der
    /// Restbuchwert und der Erlös, jeweils nach Buchgewinn oder Buchverlust.
    /// </summary>
    public static string Konto(AnlagenBuchungsArt art, AfaMethode methode,
        Kontenrahmen rahmen, bool fahrzeug = false, bool buchverlust = false)
    {
        var skr04 = PruefeRahmen(rahmen);
        // Residual-value and proceeds accounts do not depend on the method. The vehicle flag only
        // matters for depreciation outside the low-value and pool methods.
        return art switch
        {
            AnlagenBuchungsArt.Abschreibung => methode switch
            {
                AfaMethode.GeringwertigesWirtschaftsgut => skr04 ? "6260" : "4855",
                AfaMethode.Sammelposten => skr04 ? "6264" : "4862",
                _ when fahrzeug || methode == AfaMethode.Elektrofahrzeug => skr04 ? "6222" : "4832",
                _ => skr04 ? "6220" : "4830"
            },
            AnlagenBuchungsArt.Sammelposten => skr04 ? "6264" : "4862",
            AnlagenBuchungsArt.Restbuchwert
                => buchverlust ? skr04 ? "6895" : "2310" : skr04 ? "4855" : "2315",
            AnlagenBuchungsArt.Erloes
                => buchverlust ? skr04 ? "6889" : "8800" : skr04 ? "4849" : "8829",
            _ => throw new ArgumentOutOfRangeException(nameof(art), art, "Unbekannte Art einer Anlagenbuchung.")
        };
    }

    /// <summary>
    /// Alle vorkommenden Konten je Buchungsart; der Schalter kennzeichnet die Konten
    /// für den Buchverlust.
    /// </summary>
    public static IReadOnlyList<(AnlagenBuchungsArt Art, string Konto, bool Therm)> Konten(Kontenrahmen rahmen)
    {
        // The entries with true are the accounts used for a book loss.
        return
        [
            (AnlagenBuchungsArt.Abschreibung, Konto(AnlagenBuchungsArt.Abschreibung, AfaMethode.Linear, rahmen), false),
            (AnlagenBuchungsArt.Abschreibung, Konto(AnlagenBuchungsArt.Abschreibung, AfaMethode.GeringwertigesWirtschaftsgut, rahmen), false),
            (AnlagenBuchungsArt.Abschreibung, Konto(AnlagenBuchungsArt.Abschreibung, AfaMethode.Elektrofahrzeug, rahmen), false),
            (AnlagenBuchungsArt.Sammelposten, Konto(AnlagenBuchungsArt.Sammelposten, AfaMethode.Sammelposten, rahmen), false),
            (AnlagenBuchungsArt.Restbuchwert, Konto(AnlagenBuchungsArt.Restbuchwert, AfaMethode.Linear, rahmen), false),
            (AnlagenBuchungsArt.Restbuchwert, Konto(AnlagenBuchungsArt.Restbuchwert, AfaMethode.Linear, rahmen, buchverlust: true), true),
            (AnlagenBuchungsArt.Erloes, Konto(AnlagenBuchungsArt.Erloes, AfaMethode.Linear, rahmen), false),
            (AnlagenBuchungsArt.Erloes, Konto(AnlagenBuchungsArt.Erloes, AfaMethode.Linear, rahmen, buchverlust: true), true)
        ];
    }

    private static IEnumerable<(int Jahr, int Monat, decimal Betrag)> Abschreibung(
        Abschreibungsplan plan, AfaAnlagegut traeger, decimal afa, int wirtschaftsjahr, int beginn)
    {
        var wj = new DateTime(wirtschaftsjahr, beginn, 1);
        var wjEnde = wj.AddMonths(11);

        // Sofortabzug eines geringwertigen Wirtschaftsguts, das im Wirtschaftsjahr
        // beginnt, im Beginnmonat.
        if (traeger.Methode == AfaMethode.GeringwertigesWirtschaftsgut
            && plan.BeginnMonat is { } gwgBeginn
            && gwgBeginn >= wj && gwgBeginn <= wjEnde)
        {
            // A low-value asset starting inside the fiscal year is written off in full in its
            // start month.
            return [(gwgBeginn.Year, gwgBeginn.Month, afa)];
        }

        // Sonst die Monatsbeträge des Plans, außer beim Elektrofahrzeug; Monate vor
        // dem Beginnmonat gehören ins folgende Kalenderjahr.
        if (traeger.Methode != AfaMethode.Elektrofahrzeug
            && plan.Monate(wirtschaftsjahr, afa) is { Count: > 0 } monate)
        {
            // Months before the start month fall into the next calendar year. With start month 7,
            // month 3 is booked in wirtschaftsjahr + 1.
            return monate.Select(m => (m.Monat >= beginn ? wirtschaftsjahr : wirtschaftsjahr + 1, m.Monat, m.Betrag));
        }

        // Sonst gleiche Teile über die Monate von Rechenbeginn bis Abgang im
        // Wirtschaftsjahr, ersatzweise über das ganze Wirtschaftsjahr.
        var beginnMonat = traeger.Beginn > wj ? MonatsErster(traeger.Beginn) : wj;
        // A disposal on or before the last day of the fiscal year ends the spread at its month.
        // Otherwise the spread runs to the year's last month.
        var abgangsMonat = traeger.AbgangDatum is { } abgang && abgang < wjEnde.AddMonths(1)
            ? MonatsErster(abgang) : wjEnde;
        // If the range is empty or lies outside the year, the amount is spread over the whole
        // fiscal year.
        if (beginnMonat > wjEnde || abgangsMonat < wj || beginnMonat > abgangsMonat)
        {
            (beginnMonat, abgangsMonat) = (wj, wjEnde);
        }
        return GleicheTeile(afa, Monate(beginnMonat, abgangsMonat));
    }

    private static void BucheAbgang(List<AnlagenMonatsbuchung> buchungen, long anlageId,
        string bezeichnung, Anlagenabgang abgang, Kontenrahmen rahmen)
    {
        var datum = abgang.AbgangDatum;
        // A disposal counts as a book loss only if the proceeds are strictly below the residual
        // book value. Equal amounts use the gain accounts.
        var verlust = abgang.Erloes < abgang.Restbuchwert;
        Buche(buchungen, anlageId, bezeichnung, datum.Year, datum.Month,
            AnlagenBuchungsArt.Restbuchwert,
            Konto(AnlagenBuchungsArt.Restbuchwert, AfaMethode.Linear, rahmen, buchverlust: verlust),
            abgang.Restbuchwert);
        Buche(buchungen, anlageId, bezeichnung, datum.Year, datum.Month,
            AnlagenBuchungsArt.Erloes,
            Konto(AnlagenBuchungsArt.Erloes, AfaMethode.Linear, rahmen, buchverlust: verlust),
            abgang.Erloes);
    }

    private static void Buche(List<AnlagenMonatsbuchung> buchungen, long anlageId,
        string bezeichnung, int jahr, int monat, AnlagenBuchungsArt art, string konto,
        decimal betrag)
    {
        // Zero amounts are never booked, so a disposal without proceeds yields only the
        // residual-value line.
        if (betrag != 0)
        {
            buchungen.Add(new AnlagenMonatsbuchung(anlageId, bezeichnung, jahr, monat, art, konto, betrag));
        }
    }

    /// <summary>
    /// Ein Betrag in gleichen Monatsteilen, kaufmännisch auf den Cent gerundet; der
    /// Rest der Teilung geht in den letzten Monat.
    /// </summary>
    private static IEnumerable<(int Jahr, int Monat, decimal Betrag)> GleicheTeile(
        decimal betrag, IReadOnlyList<DateTime> monate)
    {
        if (monate.Count == 0)
        {
            yield break;
        }
        var vorzeichen = betrag < 0 ? -1m : 1m;
        // The total is rounded to whole cents away from zero first, so 0.005 becomes 1 cent. The
        // sign is reapplied to every part.
        var cents = (long)Math.Round(Math.Abs(betrag) * 100m, 0, MidpointRounding.AwayFromZero);
        var grund = cents / monate.Count;
        // 100.00 over 12 months gives 10000 cents, a base of 833 and a remainder of 4. Eleven
        // months get 8.33 and the last gets 8.37.
        var rest = cents - grund * monate.Count;
        for (var index = 0; index < monate.Count; index++)
        {
            var monat = grund + (index == monate.Count - 1 ? rest : 0L);
            yield return (monate[index].Year, monate[index].Month, vorzeichen * monat * 0.01m);
        }
    }

    private static IReadOnlyList<DateTime> Monate(DateTime ab, DateTime bis)
    {
        var monate = new List<DateTime>();
        for (var monat = ab; monat <= bis; monat = monat.AddMonths(1))
        {
            monate.Add(monat);
        }
        return monate;
    }

    private static DateTime MonatsErster(DateTime tag) => new(tag.Year, tag.Month, 1);

    /// <summary>
    /// Der Abgang je Rechenträger: die Abgänge der Quelle gehören der Reihe nach zu
    /// den Abgangsträgern mit Abgangsdatum.
    /// </summary>
    private static Dictionary<AfaAnlagegut, Anlagenabgang> AbgaengeJeTraeger(AnlagenEuerQuelleErgebnis quelle)
    {
        // Reference equality keeps two carriers with equal values apart.
        var je = new Dictionary<AfaAnlagegut, Anlagenabgang>(ReferenceEqualityComparer.Instance);
        var index = 0;
        foreach (var traeger in quelle.Abgangstraeger)
        {
            // Carriers without a disposal date, and null entries, are skipped and do not use up a
            // disposal.
            if (traeger?.AbgangDatum is null)
            {
                continue;
            }
            // Disposals are matched to carriers with a disposal date purely by position. More
            // carriers than disposals throws here, and fewer throws after the loop.
            if (index >= quelle.Abgaenge.Count)
            {
                throw Unpassend();
            }
            je[traeger] = quelle.Abgaenge[index++];
        }
        if (index != quelle.Abgaenge.Count)
        {
            throw Unpassend();
        }
        return je;
    }

    /// <summary>Prüft, ob der Rechenträger zur Registerzeile gehört: Bezeichnung,
    /// Quellbeleg, Methode, Rechenbeginn, Abgang, Bemessungsgrundlage.</summary>
    private static bool GleicherTraeger(Anlagegut zeile, Abschreibungsplan plan, AfaAnlagegut traeger)
    {
        // A null name compares as empty and a null source document as 0, matching how the carrier
        // stores them.
        return traeger.Bezeichnung == (zeile.Bezeichnung ?? string.Empty)
            && traeger.QuellBelegId == (zeile.QuellBelegId ?? 0)
            && traeger.Methode == zeile.Methode
            && traeger.Beginn == AnlagegutUmwandlung.Rechenbeginn(zeile)
            && traeger.AbgangDatum == zeile.AbgangDatum
            && traeger.Bemessungsgrundlage == plan.Bemessungsgrundlage;
    }

    /// <summary>Prüft, ob der Deckungsträger zum Sammelposten-Mitglied gehört: Bezeichnung,
    /// Quellbeleg, AfA-Beginn, Abgang, Bemessungsgrundlage.</summary>
    private static bool GleichesMitglied(Anlagegut zeile, AfaAnlagegut traeger)
    {
        // Unlike the single-asset check, this one compares AfaBeginn directly and does not compare
        // the method.
        return traeger.Bezeichnung == (zeile.Bezeichnung ?? string.Empty)
            && traeger.QuellBelegId == (zeile.QuellBelegId ?? 0)
            && traeger.Beginn == zeile.AfaBeginn
            && traeger.AbgangDatum == zeile.AbgangDatum
            && traeger.Bemessungsgrundlage == zeile.Bemessungsgrundlage;
    }

    private static ArgumentException Unpassend()
        => new("Register und Quelle passen nicht zusammen: die Quelle muss aus diesem Register mit " +
               "demselben Regelwerk und Beginnmonat gebaut sein (AnlagenEuerQuelle.Baue).", "quelle");

    private static bool PruefeRahmen(Kontenrahmen rahmen)
    {
        return rahmen switch
        {
            Kontenrahmen.SKR03 => false,
            Kontenrahmen.SKR04 => true,
            _ => throw new ArgumentOutOfRangeException(nameof(rahmen), rahmen, "Für die Anlagenbuchungen sind SKR03 und SKR04 vorgesehen.")
        };
    }
}
