namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Eine Zeile des Anlagenspiegels: ein Anlagegut oder ein Sammelpostenjahrgang im Wirtschaftsjahr.
/// </summary>
public sealed class AnlagenspiegelZeile
{
    /// <summary>
    /// A sum row and a pooled-item row carry generated names; only single assets use the register
    /// name.
    /// </summary>
    public string Bezeichnung { get; init; } = string.Empty;

    /// <summary>
    /// Anschaffungsdatum; bei Sammelposten- und Summenzeilen nicht gesetzt.
    /// </summary>
    public DateTime? Anschaffungsdatum { get; init; }

    public decimal Anschaffungskosten { get; init; }

    public decimal BuchwertAnfang { get; init; }

    public decimal Zugang { get; init; }

    public decimal Abgang { get; init; }

    public decimal Afa { get; init; }

    /// <summary>
    /// Buchwert am Ende des Wirtschaftsjahres.
    /// </summary>
    public decimal BuchwertEnde => BuchwertAnfang + Zugang - Abgang - Afa;

    public AnlagenspiegelArt Art { get; init; } = AnlagenspiegelArt.Einzelgut;

    /// <summary>0, wenn die Zeile keinem Register-Gut folgt (Sammelposten, Summe).</summary>
    public int RegisterId { get; init; }

    /// <summary>
    /// Nachweis auf den Beleg hin.
    /// </summary>
    public int QuellBelegId { get; init; }
}

/// <summary>
/// Ein Gut, das der Anlagenspiegel nicht als Zeile ausweisen kann und darum gesondert nennt.
/// Der Grund stammt aus der Umwandlung (<see cref="AnlagegutUmwandlung"/>).
/// </summary>
public sealed class AnlagenspiegelAusfall
{
    public string Bezeichnung { get; init; } = string.Empty;

    public required DateTime Anschaffungsdatum { get; init; }

    public required decimal Anschaffungskosten { get; init; }

    /// <summary>
    /// Warum das Gut nicht in den Spiegel gehört – Schlüssel aus
    /// <see cref="AnlagegutUmwandlungsGrund"/>.
    /// </summary>
    public AnlagegutUmwandlungsGrund Grund { get; init; }

    /// <summary>
    /// Das Gut gehört in den Sammelposten, dessen Jahrgang aber nicht vorliegt.
    /// </summary>
    public bool SammelpostenOhneJahrgang { get; init; }

    public int RegisterId { get; init; }
}

/// <summary>
/// Der Anlagenspiegel eines Wirtschaftsjahres.
/// </summary>
public sealed class Anlagenspiegel
{
    public required int Wirtschaftsjahr { get; init; }

    /// <summary>
    /// Beginn des Wirtschaftsjahres der Einnahmenüberschussrechnung, 1..12 (§ 4a EStG).
    /// </summary>
    public int WirtschaftsjahrBeginnMonat { get; init; } = 1;

    /// <summary>Erster Tag des Wirtschaftsjahres.</summary>
    public DateTime Von { get; init; }

    /// <summary>Letzter Tag des Wirtschaftsjahres.</summary>
    public DateTime Bis { get; init; }

    public IReadOnlyList<AnlagenspiegelZeile> Zeilen { get; init; } = Array.Empty<AnlagenspiegelZeile>();

    /// <summary>Summenzeile über alle Zeilen.</summary>
    public AnlagenspiegelZeile Summe => new()
    {
        Bezeichnung = "Summe",
        Art = AnlagenspiegelArt.Summe,
        Anschaffungskosten = Zeilen.Sum(o => o.Anschaffungskosten),
        BuchwertAnfang = Zeilen.Sum(o => o.BuchwertAnfang),
        Zugang = Zeilen.Sum(o => o.Zugang),
        Abgang = Zeilen.Sum(o => o.Abgang),
        Afa = Zeilen.Sum(o => o.Afa)
    };

    /// <summary>
    /// Güter, die der Spiegel nicht als Zeile ausweisen kann.
    /// </summary>
    public IReadOnlyList<AnlagenspiegelAusfall> Ausfaelle { get; init; } =
        Array.Empty<AnlagenspiegelAusfall>();

    /// <summary>
    /// A schedule with only unlisted assets still counts as having content.
    /// </summary>
    public bool HatInhalt => Zeilen.Count > 0 || Ausfaelle.Count > 0;
}

/// <summary>
/// Baut den Anlagenspiegel eines Wirtschaftsjahres aus dem Anlagenregister.
/// </summary>
public static class AnlagenspiegelBauer
{
    /// <summary>
    /// Je Anlagegut eine Zeile, je Sammelpostenjahrgang eine; Güter, die sich nicht umwandeln
    /// lassen, erscheinen als Ausfall.
    /// </summary>
    public static Anlagenspiegel Baue(
        IEnumerable<Anlagegut>? register,
        int wirtschaftsjahr,
        AfaRegelwerk? regelwerk = null,
        int wirtschaftsjahrBeginnMonat = 1,
        SammelpostenLage? sammelposten = null)
    {
        // An invalid start month falls back to January, the same fallback used for disposals.
        var beginnMonat = wirtschaftsjahrBeginnMonat is < 1 or > 12
            ? 1 : wirtschaftsjahrBeginnMonat;

        var beginn = new DateTime(wirtschaftsjahr, beginnMonat, 1);
        // Example: fiscal year 2025 with start month 7 runs from 1 July 2025 to 30 June 2026.
        var ende = beginn.AddYears(1).AddDays(-1);

        var zeilen = new List<AnlagenspiegelZeile>();
        var ausfaelle = new List<AnlagenspiegelAusfall>();
        var gueter = register?.Where(o => o is not null).Select(o => o!).ToList() ?? new List<Anlagegut>();
        // A pooled-item situation passed in is used as is; otherwise it is built from the same
        // register and start month.
        var lage = sammelposten ?? SammelpostenBauer.Baue(gueter, regelwerk, beginnMonat);
        var vorhandeneJahrgaenge = new HashSet<int>(
            lage.Jahrgaenge.Select(o => o.Wirtschaftsjahr));

        foreach (var zeile in gueter)
        {
            var anschaffung = Wirtschaftsjahres(zeile.AfaBeginn, beginnMonat);
            // A disposal date before the depreciation start is ignored, so the asset is treated as
            // not disposed.
            var abgangsjahr = zeile.AbgangDatum is { } ad && ad.Date >= zeile.AfaBeginn.Date
                ? (int?)Wirtschaftsjahres(ad, beginnMonat)
                : null;

            // Güter vor ihrer Anschaffung oder nach ihrem Abgangsjahr erscheinen nicht.
            if (wirtschaftsjahr < anschaffung || (abgangsjahr.HasValue && wirtschaftsjahr > abgangsjahr.Value))
            {
                continue;
            }

            var umwandlung = AnlagegutUmwandlung.Aus(zeile, beginnMonat, regelwerk);
            if (umwandlung.Gelungen)
            {
                zeilen.Add(Einzelzeile(
                    zeile,
                    umwandlung.Gut!,
                    wirtschaftsjahr,
                    anschaffung));
                // A converted asset gets its own row and is never also listed as unlisted.
                continue;
            }

            // Gehört das Gut in einen vorhandenen Sammelpostenjahrgang, trägt ihn dessen Zeile.
            if (umwandlung.Grund == AnlagegutUmwandlungsGrund.GehoertInSammelposten &&
                vorhandeneJahrgaenge.Contains(anschaffung))
            {
                continue;
            }

            // Anything else that fails conversion is shown apart, with the register basis as its
            // cost.
            ausfaelle.Add(new AnlagenspiegelAusfall
            {
                Bezeichnung = zeile.Bezeichnung ?? string.Empty,
                Anschaffungsdatum = zeile.Anschaffungsdatum,
                Anschaffungskosten = zeile.Bemessungsgrundlage,
                Grund = umwandlung.Grund,
                SammelpostenOhneJahrgang =
                    umwandlung.Grund == AnlagegutUmwandlungsGrund.GehoertInSammelposten,
                RegisterId = zeile.Id
            });
        }

        foreach (var jahrgang in lage.Jahrgaenge)
        {
            var zw = Sammelpostenzeile(jahrgang, wirtschaftsjahr);
            if (zw is not null)
            {
                zeilen.Add(zw);
            }
        }

        return new Anlagenspiegel
        {
            Wirtschaftsjahr = wirtschaftsjahr,
            WirtschaftsjahrBeginnMonat = beginnMonat,
            Von = beginn,
            Bis = ende,
            Zeilen = zeilen
                .OrderBy(o => o.Art == AnlagenspiegelArt.Sammelposten ? 1 : 0)
                .ThenBy(o => o.Anschaffungsdatum ?? DateTime.MaxValue)
                .ThenBy(o => o.Bezeichnung, StringComparer.Ordinal)
                .ThenBy(o => o.RegisterId)
                .ToList(),
            Ausfaelle = ausfaelle
                .OrderBy(o => o.Anschaffungsdatum)
                .ThenBy(o => o.Bezeichnung, StringComparer.Ordinal)
                .ThenBy(o => o.RegisterId)
                .ToList()
        };
    }

    /// <summary>
    /// Die Zeile eines einzelnen Gutes: Abschreibung der Vorjahre mindert den Anfangsbuchwert,
    /// im Anschaffungsjahr erscheint die Bemessungsgrundlage als Zugang, im Abgangsjahr der
    /// Restbuchwert als Abgang.
    /// </summary>
    private static AnlagenspiegelZeile Einzelzeile(
        Anlagegut zeile,
        AfaAnlagegut gut,
        int wirtschaftsjahr,
        int beginnJahr)
    {
        var abgang = AnlagenabgangRechner.Lage(gut);
        var verlauf = AfaEreignisFabrik.Verlauf(gut);
        // After a disposal, depreciation slices beyond the disposal year are dropped.
        IReadOnlyList<AfaScheibe> scheiben = abgang is null
            ? verlauf
            : AfaRechner.BisZumAbgang(verlauf, abgang.Wirtschaftsjahr);

        var afaVorjahre = 0m;
        var afaJahr = 0m;
        foreach (var scheibe in scheiben)
        {
            if (scheibe.Wirtschaftsjahr < wirtschaftsjahr)
            {
                afaVorjahre += scheibe.Betrag;
            }
            else if (scheibe.Wirtschaftsjahr == wirtschaftsjahr)
            {
                afaJahr += scheibe.Betrag;
            }
        }

        // In the acquisition year the basis enters as addition and the opening value is 0, so it
        // is not counted twice.
        var zugangsjahr = beginnJahr == wirtschaftsjahr;
        return new AnlagenspiegelZeile
        {
            Bezeichnung = zeile.Bezeichnung ?? string.Empty,
            Anschaffungsdatum = zeile.Anschaffungsdatum,
            Anschaffungskosten = gut.Anschaffungskosten > 0m ? gut.Anschaffungskosten : gut.Bemessungsgrundlage,
            BuchwertAnfang = zugangsjahr ? 0m : gut.Bemessungsgrundlage - afaVorjahre,
            Zugang = zugangsjahr ? gut.Bemessungsgrundlage : 0m,
            Abgang = abgang is not null && abgang.Wirtschaftsjahr == wirtschaftsjahr ? abgang.Restbuchwert : 0m,
            Afa = afaJahr,
            Art = AnlagenspiegelArt.Einzelgut,
            RegisterId = zeile.Id,
            QuellBelegId = gut.QuellBelegId
        };
    }

    /// <summary>
    /// Die Zeile eines Sammelpostenjahrgangs, solange er im Wirtschaftsjahr aufgelöst wird;
    /// sonst <c>null</c>.
    /// </summary>
    private static AnlagenspiegelZeile? Sammelpostenzeile(
        SammelpostenJahrgang jahrgang,
        int wirtschaftsjahr)
    {
        // A vintage without a release period never gets a row.
        if (jahrgang.AufloesungsJahre <= 0)
        {
            return null;
        }

        if (wirtschaftsjahr < jahrgang.Wirtschaftsjahr)
        {
            return null;
        }

        // Example: vintage 2024 released over 5 years shows from 2024 through 2028, not in 2029.
        if (wirtschaftsjahr >= jahrgang.Wirtschaftsjahr + jahrgang.AufloesungsJahre)
        {
            return null;
        }

        var aufloesungVorjahre = 0m;
        var aufloesungJahr = 0m;
        foreach (var scheibe in SammelpostenRechner.Aufloesung(jahrgang))
        {
            if (scheibe.Wirtschaftsjahr < wirtschaftsjahr)
            {
                aufloesungVorjahre += scheibe.Betrag;
            }
            else if (scheibe.Wirtschaftsjahr == wirtschaftsjahr)
            {
                aufloesungJahr += scheibe.Betrag;
            }
        }

        var bildungsjahr = jahrgang.Wirtschaftsjahr == wirtschaftsjahr;
        return new AnlagenspiegelZeile
        {
            Bezeichnung = $"Sammelposten {jahrgang.Wirtschaftsjahr} ({jahrgang.AnzahlGueter} Wirtschaftsgüter)",
            Anschaffungsdatum = null,
            Anschaffungskosten = jahrgang.Summe,
            BuchwertAnfang = bildungsjahr ? 0m : jahrgang.Summe - aufloesungVorjahre,
            Zugang = bildungsjahr ? jahrgang.Summe : 0m,
            Abgang = 0m,
            Afa = aufloesungJahr,
            Art = AnlagenspiegelArt.Sammelposten
        };
    }

    /// <summary>
    /// Months before the start month belong to the previous fiscal year: March 2025 with start
    /// month 7 is fiscal year 2024.
    /// </summary>
    private static int Wirtschaftsjahres(DateTime tag, int beginnMonat) =>
        tag.Month < beginnMonat ? tag.Year - 1 : tag.Year;
}
