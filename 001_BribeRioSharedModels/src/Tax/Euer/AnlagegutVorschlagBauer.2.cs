/*
 * Turns an expense document into a draft fixed asset and checks a fixed asset before it is
 * created. AusBeleg rejects a document for one reason in a fixed order: missing, not an asset,
 * cancelled, then not an expense. That rejection carries no draft. Otherwise it builds a
 * linear-depreciation draft with a 100 % business share and collects keys for missing and derived
 * details. The draft is proposable only when nothing is missing. PruefeVorAnlage checks an
 * Anlagegut separately and runs the costly conversion check last, only when every field check has
 * passed.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Tax.Euer;

public static class AnlagegutVorschlagBauer
{
    /// <summary>
    /// The first four reasons end AusBeleg early without a draft; GrundAngabenFehlen marks a draft
    /// that has missing details.
    /// </summary>
    public const string GrundKeinBeleg = "AccountingLedger.FixedAssets.Reason.NoDocument";
    public const string GrundKeinWirtschaftsgut = "AccountingLedger.FixedAssets.Reason.NotAnAsset";
    public const string GrundStorniert = "AccountingLedger.FixedAssets.Reason.Cancelled";
    public const string GrundKeineAusgabe = "AccountingLedger.FixedAssets.Reason.NotAnExpense";
    public const string GrundAngabenFehlen = "AccountingLedger.FixedAssets.Reason.DetailsMissing";

    /// <summary>
    /// Keys reported as missing details, shared by AusBeleg and PruefeVorAnlage.
    /// </summary>
    public const string AngabeNutzungsdauer = "AccountingLedger.FixedAssets.Missing.UsefulLife";
    public const string AngabeAnschaffungsdatum = "AccountingLedger.FixedAssets.Missing.AcquisitionDate";
    public const string AngabeSteuerstatus = "AccountingLedger.FixedAssets.Missing.VatStatus";
    public const string AngabeAnschaffungskosten = "AccountingLedger.FixedAssets.Missing.AcquisitionCost";
    public const string AngabeAbgangsdatum = "AccountingLedger.FixedAssets.Missing.DisposalDate";
    public const string AngabeBezeichnung = "AccountingLedger.FixedAssets.Missing.Description";
    public const string AngabeRechenbarkeit = "AccountingLedger.FixedAssets.Missing.Computable";

    /// <summary>
    /// Keys for draft values that were filled in from the document instead of being entered.
    /// </summary>
    public const string AbgeleitetInbetriebnahme = "AccountingLedger.FixedAssets.Derived.PutIntoService";
    public const string AbgeleitetAfaBeginn = "AccountingLedger.FixedAssets.Derived.DepreciationStart";
    public const string AbgeleitetBezeichnung = "AccountingLedger.FixedAssets.Derived.Description";

    /// <summary>
    /// Stamped onto every draft so the rule set used can be told apart later.
    /// </summary>
    public const string RegelVersion = "EUER_DE_2026";

    public static AnlagegutVorschlag AusBeleg(
        BelegModel? beleg,
        UmsatzsteuerStatusArt steuerstatus)
    {
        if (beleg is null)
        {
            return Ohne(GrundKeinBeleg);
        }

        if (!beleg.Wirtschaftsgut)
        {
            return Ohne(GrundKeinWirtschaftsgut);
        }

        if (beleg.IstStorniert)
        {
            return Ohne(GrundStorniert);
        }

        // A null Belegtyp is compared as the enum's default value.
        if (beleg.Belegtyp.GetValueOrDefault() != Belegtyp.Ausgabe)
        {
            return Ohne(GrundKeineAusgabe);
        }

        var fehlend = new List<string>();
        var abgeleitet = new List<string>();

        // Without an invoice date, anschaffung stays default(DateTime), so Anschaffungsdatum and
        // AfaBeginn hold DateTime.MinValue and InbetriebnahmeDatum is null.
        var erfasst = TaxDatum.IstGesetzt(beleg.Rechnungsdatum);
        if (!erfasst)
        {
            fehlend.Add(AngabeAnschaffungsdatum);
        }

        var anschaffung = erfasst
            ? beleg.Rechnungsdatum.Date
            : default;
        // The put-into-service date and the depreciation start are both taken from the invoice
        // date.
        if (erfasst)
        {
            abgeleitet.Add(AbgeleitetInbetriebnahme);
            abgeleitet.Add(AbgeleitetAfaBeginn);
        }

        // Null becomes 0. Null, zero or negative counts as missing, and the value goes into the
        // draft unchanged.
        var nutzungsdauer = beleg.NutzungsdauerMonate ?? 0;
        if (nutzungsdauer <= 0)
        {
            fehlend.Add(AngabeNutzungsdauer);
        }

        // If the cost can't be determined, Bemessung returns zeros and exactly one missing key,
        // for either the cost or the VAT status.
        var (kosten, nichtAbziehbar, bemessung, kostenAngabe) = Bemessung(beleg, steuerstatus);
        if (kostenAngabe is not null)
        {
            fehlend.Add(kostenAngabe);
        }

        // Takes the first non-blank value among category, payee and external invoice number,
        // trimmed; it is empty when all three are blank.
        var bezeichnung = ErsterText(
            beleg.Kategorie,
            beleg.ZahlungsempfaengerName,
            beleg.ExterneRechnungsNr);
        if (bezeichnung.Length > 0)
        {
            abgeleitet.Add(AbgeleitetBezeichnung);
        }

        // The draft is built even when details are missing, so a caller can show it and complete
        // it.
        var entwurf = new Anlagegut
        {
            FirmaId = beleg.FirmaId,
            Bezeichnung = bezeichnung,
            Anschaffungsdatum = anschaffung,
            InbetriebnahmeDatum = erfasst ? anschaffung : null,
            AfaBeginn = anschaffung,
            AnschaffungskostenNetto = kosten,
            NichtAbziehbareUst = nichtAbziehbar,
            Bemessungsgrundlage = bemessung,
            NutzungsdauerMonate = nutzungsdauer,
            Methode = AfaMethode.Linear,
            BetrieblicherAnteil = 100m,
            QuellBelegId = beleg.Id,
            RegelVersion = RegelVersion
        };

        // Grund is empty only for a proposable draft.
        var vorschlagbar = fehlend.Count == 0;
        return new AnlagegutVorschlag
        {
            IstVorschlagbar = vorschlagbar,
            Grund = vorschlagbar ? string.Empty : GrundAngabenFehlen,
            Entwurf = entwurf,
            FehlendeAngaben = fehlend,
            AbgeleiteteAngaben = abgeleitet
        };
    }

    public static IReadOnlyList<string> PruefeVorAnlage(Anlagegut? gut)
    {
        // An empty returned list means the asset may be created; a null asset gets four fixed
        // keys.
        var fehlend = new List<string>();
        if (gut is null)
        {
            return new[] { AngabeBezeichnung, AngabeAnschaffungsdatum, AngabeNutzungsdauer, AngabeAnschaffungskosten };
        }

        if (string.IsNullOrWhiteSpace(gut.Bezeichnung))
        {
            fehlend.Add(AngabeBezeichnung);
        }

        // If either date is unset, the asset gets one acquisition-date key.
        if (!TaxDatum.IstGesetzt(gut.Anschaffungsdatum) || !TaxDatum.IstGesetzt(gut.AfaBeginn))
        {
            fehlend.Add(AngabeAnschaffungsdatum);
        }

        // A useful life is required only for methods that AfaRechner says need one.
        if (AfaRechner.BrauchtNutzungsdauer(gut.Methode) && gut.NutzungsdauerMonate <= 0)
        {
            fehlend.Add(AngabeNutzungsdauer);
        }

        // This checks the depreciation basis, not AnschaffungskostenNetto.
        if (gut.Bemessungsgrundlage <= 0m)
        {
            fehlend.Add(AngabeAnschaffungskosten);
        }

        // Ein Abgangserlös ohne Abgangsdatum lässt sich keinem Wirtschaftsjahr zuordnen.
        if (!TaxDatum.IstGesetzt(gut.AbgangDatum) && gut.AbgangErloes.HasValue && gut.AbgangErloes.Value != 0m)
        {
            fehlend.Add(AngabeAbgangsdatum);
        }

        // The conversion runs with the fiscal year starting in January and the
        // AfaRegelwerk.AusAuftrag rules. If it reports a defect, the asset is not computable.
        if (fehlend.Count == 0 && AnlagegutUmwandlung.Aus(gut, 1, AfaRegelwerk.AusAuftrag()).IstMangel)
        {
            fehlend.Add(AngabeRechenbarkeit);
        }

        return fehlend;
    }

    /// <summary>
    /// Ermittelt aus der Ausgabe Anschaffungskosten, nicht abziehbare USt und Bemessungsgrundlage
    /// je nach Umsatzsteuerstatus:
    /// Regelbesteuerung → Nettobetrag;
    /// Kleinunternehmer → Bruttobetrag, die Differenz zwischen Brutto und Netto ist nicht abziehbar.
    /// Ohne bekannten Status fehlt die Angabe zum Steuerstatus.
    /// </summary>
    private static (decimal Kosten, decimal NichtAbziehbar, decimal Bemessung, string? FehlendeAngabe)
        Bemessung(BelegModel beleg, UmsatzsteuerStatusArt status)
    {
        // Absolute values turn negative, credit-style amounts into positive costs.
        var netto = Math.Abs(beleg.Netto);
        var brutto = Math.Abs(beleg.Brutto);

        switch (status)
        {
            // Example: netto 1000, brutto 1190 gives cost 1000, non-deductible 0 and basis 1000.
            case UmsatzsteuerStatusArt.Regelbesteuerung:
                if (netto <= 0m)
                {
                    return (0m, 0m, 0m, AngabeAnschaffungskosten);
                }

                return (netto, 0m, netto, null);

            // Example: netto 1000, brutto 1190 gives non-deductible 190, cost 1000 and basis 1190.
            // A netto of 0, or one at or above brutto, makes the whole brutto the cost.
            case UmsatzsteuerStatusArt.Kleinunternehmer:
                if (brutto <= 0m)
                {
                    return (0m, 0m, 0m, AngabeAnschaffungskosten);
                }

                var ustNichtAbziehbar = netto > 0m && netto < brutto
                    ? brutto - netto
                    : 0m;
                return (brutto - ustNichtAbziehbar, ustNichtAbziehbar, brutto, null);

            // Any other status leaves the basis unknown.
            default:
                return (0m, 0m, 0m, AngabeSteuerstatus);
        }
    }

    private static string ErsterText(params string?[] kandidaten)
    {
        foreach (var kandidat in kandidaten)
        {
            if (!string.IsNullOrWhiteSpace(kandidat))
            {
                return kandidat.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Early-rejection result, with no draft.
    /// </summary>
    private static AnlagegutVorschlag Ohne(string grund) => new()
    {
        IstVorschlagbar = false,
        Grund = grund,
        Entwurf = null
    };
}
