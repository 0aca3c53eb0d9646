namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Warum ein Anlagegut keine AfA-Zeile wird.
/// </summary>
public enum AnlagegutUmwandlungsGrund
{
    Umwandelbar = 0,
    KeinAnlagegut = 1,

    /// <summary>Gehört in den Sammelposten und wird nicht einzeln verlegt.</summary>
    GehoertInSammelposten = 2,

    /// <summary>
    /// Methode, für die der Rechner keine Formel hat — oder die Methode fehlt ganz.
    /// </summary>
    MethodeNichtRechenbar = 3,

    /// <summary>
    /// Der Abgang liegt vor dem Beginn, oder ein Abgangserlös steht ohne Abgangsdatum.
    /// </summary>
    AbgangUnbrauchbar = 4,

    NutzungsdauerUnbrauchbar = 5,
    BetrieblicherAnteilUnbrauchbar = 6,
    BemessungsgrundlageUnbrauchbar = 7,
    GwgGrenzeNichtHinterlegt = 8,
    GwgUeberDerGrenze = 9
}

/// <summary>
/// Ergebnis der Überführung. <see cref="Gut"/> ist nur bei <see cref="Gelungen"/> gesetzt.
/// </summary>
public sealed class AnlagegutUmwandlungsErgebnis
{
    public AfaAnlagegut? Gut { get; init; }
    public AnlagegutUmwandlungsGrund Grund { get; init; } = AnlagegutUmwandlungsGrund.Umwandelbar;

    /// <summary>
    /// Alles außer einer gelungenen Umwandlung oder dem Sammelposten ist ein Mangel.
    /// </summary>
    public bool IstMangel => Grund is not (AnlagegutUmwandlungsGrund.Umwandelbar
                                           or AnlagegutUmwandlungsGrund.GehoertInSammelposten);

    public bool Gelungen => Grund == AnlagegutUmwandlungsGrund.Umwandelbar && Gut != null;

    /// <summary>
    /// Das überführte Gut trägt ein Abgangsdatum.
    /// </summary>
    public bool IstAbgegangen => Gut?.AbgangDatum.HasValue == true;
}

/// <summary>
/// Überführt einen Anlagegut-Entwurf (<see cref="Anlagegut"/>) in einen
/// <see cref="AfaAnlagegut"/>-Eintrag für den AfA-Rechner.
/// </summary>
public static class AnlagegutUmwandlung
{
    /// <summary>
    /// Checks run in a fixed order and the first failing one decides the reported reason.
    /// </summary>
    public static AnlagegutUmwandlungsErgebnis Aus(
        Anlagegut gut,
        int wirtschaftsjahrBeginnMonat = 1,
        AfaRegelwerk? regelwerk = null)
    {
        if (gut is null)
        {
            return Fehlt(AnlagegutUmwandlungsGrund.KeinAnlagegut);
        }

        // Checked before the method test so Sammelposten is reported as a non-defect rather than
        // as an uncomputable method.
        if (gut.Methode == AfaMethode.Sammelposten)
        {
            return Fehlt(AnlagegutUmwandlungsGrund.GehoertInSammelposten);
        }

        // Rechnen kann der Rechner nur lineare AfA und GWG; jede andere oder eine fehlende
        // Methode ist nicht brauchbar.
        if (gut.Methode != AfaMethode.Linear
            && gut.Methode != AfaMethode.GeringwertigesWirtschaftsgut)
        {
            return Fehlt(AnlagegutUmwandlungsGrund.MethodeNichtRechenbar);
        }

        if (gut.AbgangDatum.HasValue && gut.AbgangDatum.Value.Date < gut.AfaBeginn.Date)
        {
            return Fehlt(AnlagegutUmwandlungsGrund.AbgangUnbrauchbar);
        }

        // Ein Abgangserlös ohne Abgangsdatum ist ebenso unbrauchbar.
        if (!gut.AbgangDatum.HasValue && gut.AbgangErloes.HasValue && gut.AbgangErloes.Value != 0m)
        {
            return Fehlt(AnlagegutUmwandlungsGrund.AbgangUnbrauchbar);
        }

        // Only methods the calculator says need a useful life require positive months.
        if (AfaRechner.BrauchtNutzungsdauer(gut.Methode) && gut.NutzungsdauerMonate <= 0)
        {
            return Fehlt(AnlagegutUmwandlungsGrund.NutzungsdauerUnbrauchbar);
        }

        // 0 ist hier zulässig; dann bleibt unten keine Bemessungsgrundlage übrig.
        if (gut.BetrieblicherAnteil < 0m || gut.BetrieblicherAnteil > 100m)
        {
            return Fehlt(AnlagegutUmwandlungsGrund.BetrieblicherAnteilUnbrauchbar);
        }

        // 100 % lässt die Bemessungsgrundlage unverändert; sonst wird der betriebliche Anteil
        // kaufmännisch auf zwei Stellen gerundet.
        var aufgeteilt = gut.BetrieblicherAnteil == 100m
            ? gut.Bemessungsgrundlage
            : Math.Round(gut.Bemessungsgrundlage * gut.BetrieblicherAnteil / 100m, 2, MidpointRounding.AwayFromZero);

        if (aufgeteilt <= 0m)
        {
            return Fehlt(AnlagegutUmwandlungsGrund.BemessungsgrundlageUnbrauchbar);
        }

        if (gut.Methode == AfaMethode.GeringwertigesWirtschaftsgut)
        {
            // Die GWG-Grenze ist eine amtliche Regel und kommt darum aus dem Regelwerk,
            // gelesen zum AfA-Beginn des Gutes.
            var grenze = regelwerk?.ZumStichtag("AFA-GWG-GRENZE", gut.AfaBeginn);
            // Without a rule set, or with an open GWG limit, the good is refused rather than
            // assuming a limit.
            if (grenze?.Wert == null)
            {
                return Fehlt(AnlagegutUmwandlungsGrund.GwgGrenzeNichtHinterlegt);
            }

            // Compared against the full base, not the business share, so a partly private good is
            // judged by its whole cost.
            if (gut.Bemessungsgrundlage > grenze.Wert.Value)
            {
                return Fehlt(AnlagegutUmwandlungsGrund.GwgUeberDerGrenze);
            }
        }

        // An invalid fiscal-year start month falls back to January instead of failing.
        var monat = wirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : wirtschaftsjahrBeginnMonat;

        return new AnlagegutUmwandlungsErgebnis
        {
            Grund = AnlagegutUmwandlungsGrund.Umwandelbar,
            Gut = new AfaAnlagegut
            {
                Bezeichnung = gut.Bezeichnung ?? string.Empty,
                Bemessungsgrundlage = aufgeteilt,
                Beginn = gut.AfaBeginn,
                Anschaffungskosten = gut.Bemessungsgrundlage,
                NutzungsdauerMonate = gut.NutzungsdauerMonate,
                QuellBelegId = gut.QuellBelegId.GetValueOrDefault(),
                WirtschaftsjahrBeginnMonat = monat,
                Methode = gut.Methode,
                AbgangDatum = gut.AbgangDatum,
                AbgangErloes = gut.AbgangErloes,
            }
        };
    }

    private static AnlagegutUmwandlungsErgebnis Fehlt(AnlagegutUmwandlungsGrund grund)
    {
        return new AnlagegutUmwandlungsErgebnis { Grund = grund };
    }
}
