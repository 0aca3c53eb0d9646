namespace BribeRio.SharedModels.Tax.Euer;

public static class AbschreibungsverlaufBauer
{
    /// <summary>
    /// Computed Read-Model („Viewmodel aus dem Mapping": der Verlauf
    /// läuft beim Read wegen des impliziten Wechsels, nicht auf dem Token).
    /// </summary>
    public static Abschreibungsverlauf Baue(Anlagegut? gut, int wirtschaftsjahrBeginnMonat = 1,
        AfaRegelwerk? regelwerk = null)
    {
        var umwandlung = AnlagegutUmwandlung.Aus(gut, wirtschaftsjahrBeginnMonat, regelwerk);
        if (!umwandlung.Gelungen)
        {
            // A failed conversion never reports Umwandelbar, so Rechenbar stays false.
            return new Abschreibungsverlauf
            {
                Grund = umwandlung.Grund == AnlagegutUmwandlungsGrund.Umwandelbar
                    ? AnlagegutUmwandlungsGrund.KeinAnlagegut
                    : umwandlung.Grund,
            };
        }
        var anlagegut = umwandlung.Gut;

        // Ein Abgang ist kein abzuschreibender Berichtszeitraum: Wenn der Abgang in
        // einem späteren WJ liegt, zeigt der Verlauf die Bewegung BIS einschließlich
        // Abgangs-WJ; die Folgejahre (volle, dephasierte AfA) entstehen nicht.
        var abgangLage = AnlagenabgangRechner.Lage(anlagegut);
        // Unlike the plan, no proposed switch is put in place here. The rows follow the asset
        // exactly as converted.
        var leitung = AfaEreignisFabrik.VerlaufBisAbgang(anlagegut);

        var zeilen = new List<AbschreibungsverlaufZeile>();
        decimal kumuliert = 0m;
        foreach (var ereignis in leitung)
        {
            // Kumuliert is the running sum of the amounts, in event order.
            kumuliert += ereignis.Betrag;
            zeilen.Add(new AbschreibungsverlaufZeile(
                ereignis.Wirtschaftsjahr,
                ereignis.Monate,
                ereignis.Betrag,
                kumuliert,
                ereignis.RestbuchwertDanach));
        }
        // ErstesJahr is the fiscal year that contains Beginn, for the asset's own fiscal-year
        // start month.
        int erstesJahr = EuerPeriode.AusStichtag(anlagegut.Beginn, anlagegut.WirtschaftsjahrBeginnMonat).Wirtschaftsjahr;

        return new Abschreibungsverlauf
        {
            Zeilen = zeilen,
            Grund = AnlagegutUmwandlungsGrund.Umwandelbar,
            Bemessungsgrundlage = anlagegut.Bemessungsgrundlage,
            Abgang = abgangLage,
            ErstesJahr = erstesJahr,
            ZugangJahr = AnlagegutUmwandlung.ZugangJahr(gut, anlagegut.WirtschaftsjahrBeginnMonat),
        };
    }
}
