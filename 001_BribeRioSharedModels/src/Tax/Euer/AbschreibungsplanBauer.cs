namespace BribeRio.SharedModels.Tax.Euer;

public static class AbschreibungsplanBauer
{
    /// <summary>
    /// Ein Plan: eine Reglement-Sorte, ein Lauf, Monatsbeträge – der Entwurf vor der
    /// Festschreibung; die Monatsraten DES planenden Jahres sind die December-IVZ
    /// (<see cref="Abschreibungsplan.Monate(int)"/>). Vom Sorten-Aufbau
    /// (<see cref="AnlagegutUmwandlung.Aus"/>) über den Lauf bis zur Darstellung
    /// durchgängig Monate.
    /// </summary>
    /// <param name="gut">Der Beleg-Anlagevertrag – noch unverändert; der Vorschlag ist
    /// markiert, nicht gesetzt.</param>
    public static Abschreibungsplan Plan(Anlagegut? gut, AfaRegelwerk regelwerk, int laufendesJahr,
        int wirtschaftsjahrBeginnMonat = 1)
    {
        var umwandlung = AnlagegutUmwandlung.Aus(gut, wirtschaftsjahrBeginnMonat, regelwerk);
        if (!umwandlung.Gelungen)
        {
            // A failed conversion never reports Umwandelbar, so Rechenbar stays false on an empty
            // plan.
            return new Abschreibungsplan
            {
                Grund = umwandlung.Grund == AnlagegutUmwandlungsGrund.Umwandelbar
                    ? AnlagegutUmwandlungsGrund.KeinAnlagegut
                    : umwandlung.Grund,
            };
        }
        var anlagegut = umwandlung.Gut;

        int jahresbeginn = anlagegut.WirtschaftsjahrBeginnMonat;
        var abgangLage = AnlagenabgangRechner.Lage(anlagegut);

        // Wechselvorschlag – nur beim degressiven Gut ohne festgelegten Wechsel und mit Satz.
        int? wechselVorschlag = null;
        // A switch is proposed only for declining-balance assets that have no confirmed switch
        // year and do have a rate.
        if (anlagegut.Methode == AfaMethode.Degressiv
            && anlagegut.WechselLinearAb is null
            && anlagegut.DegressiverSatzProzent is decimal satzProzent)
        {
            wechselVorschlag = AfaRechner.WechselVorschlag(
                anlagegut.Bemessungsgrundlage, anlagegut.Beginn,
                anlagegut.NutzungsdauerMonate, satzProzent, jahresbeginn);
        }

        // Die FOLGE (der Plan NACH dem Wechsel) im Auge haben: der Degressiv-Verlauf bis
        // zum Wechsel-WJ-1 ist Ist, ab dort wird linear gerechnet.
        var rechenbasis = anlagegut;
        int? wechselLinearAb = null;
        // With a disposal, or without the raw asset, no proposed switch is built into the rows.
        if (wechselVorschlag is not null && abgangLage is null && gut is not null)
        {
            // The switch year is set on the result of Kopie() and not on gut, so the caller's
            // asset keeps no proposal.
            var umgewechselt = gut.Kopie();
            // The switch is never placed before the current year. For example, a proposal of 2022
            // with laufendesJahr 2025 becomes 2025.
            umgewechselt.WechselLinearAb = Math.Max(wechselVorschlag.Value, laufendesJahr);
            var umwandlungMitWechsel = AnlagegutUmwandlung.Aus(
                umgewechselt, wirtschaftsjahrBeginnMonat, regelwerk);
            // If the conversion with the switch fails, the rows stay declining-balance and none is
            // marked IstVorschlag.
            if (umwandlungMitWechsel.Gelungen)
            {
                rechenbasis = umwandlungMitWechsel.Gut;
                wechselLinearAb = umgewechselt.WechselLinearAb;
            }
        }
        var leitung = AfaEreignisFabrik.VerlaufBisAbgang(rechenbasis);

        var zeilen = new List<AbschreibungsplanZeile>(leitung.Count);
        decimal kumuliert = 0m;
        foreach (var ereignis in leitung)
        {
            // Kumuliert is the running sum of the event amounts, in event order.
            kumuliert += ereignis.Betrag;
            zeilen.Add(new AbschreibungsplanZeile(
                ereignis.Wirtschaftsjahr,
                ereignis.Monate,
                ereignis.Art,
                ereignis.Betrag,
                kumuliert,
                ereignis.RestbuchwertDanach,
                IstVorschlag: wechselLinearAb is not null
                    && ereignis.Wirtschaftsjahr >= wechselLinearAb.Value,
                IstLaufendesJahr: ereignis.Wirtschaftsjahr == laufendesJahr));
        }
        // BeginnMonat is the first day of the acquisition month.
        var ersterMonat = new DateTime(anlagegut.Beginn.Year, anlagegut.Beginn.Month, 1);
        int erstesAfa = EuerPeriode.AusStichtag(anlagegut.Beginn, jahresbeginn).Wirtschaftsjahr;
        int zugangJahr = AnlagegutUmwandlung.ZugangJahr(gut, jahresbeginn);
        return new Abschreibungsplan
        {
            Grund = AnlagegutUmwandlungsGrund.Umwandelbar,
            Bemessungsgrundlage = anlagegut.Bemessungsgrundlage,
            Zeilen = zeilen,
            WechselVorschlag = wechselVorschlag,
            WechselFaellig = wechselVorschlag is not null && wechselVorschlag.Value <= laufendesJahr
                && abgangLage is null
                && zeilen.Any(z => z.Jahr >= laufendesJahr),
            Abgang = abgangLage,
            EndeMonat = Ende(zeilen, ersterMonat, jahresbeginn),
            BeginnMonat = ersterMonat,
            ZugangJahr = zugangJahr,
            ErstesAfaJahr = erstesAfa,
            WirtschaftsjahrBeginnMonat = jahresbeginn,
        };
    }

    /// <summary>Letzter abzuschreibender Monat für den Plan; volles Jahr endet am Jahresende.</summary>
    private static DateTime? Ende(IReadOnlyList<AbschreibungsplanZeile> zeilen,
        DateTime ersterMonat, int beginnMonat)
    {
        if (zeilen.Count == 0) return null;
        var letzte = zeilen[^1];
        // If the last row has no months, the plan ends in the last month of that fiscal year. For
        // example, start month 7 and year 2030 give June 2031. Otherwise it ends at the first
        // month plus the total months minus one, so 36 months from March 2024 end in February
        // 2027.
        return letzte.Monate <= 0
            ? new DateTime(letzte.Jahr, beginnMonat, 1).AddMonths(11)
            : ersterMonat.AddMonths(zeilen.Sum(z => z.Monate) - 1);
    }
}
