/*
 * Builds a draft Anlagegut from an expense document and checks a draft before the asset is
 * created. AusBeleg rejects a document outright, returning a reason key and no draft, when it is
 * absent, not marked as an asset, cancelled, not an expense, or has an unusable split of VAT or
 * business share. In every other case it returns a draft, along with missing-detail keys for date,
 * useful life and cost and derived-detail keys for what it filled in. Bemessung turns the document
 * amounts and VAT status into net cost, non-deductible VAT and the depreciation base.
 * PruefeVorAnlage checks a draft field by field and only then asks AnlagegutUmwandlung.Aus whether
 * it can be computed. The string literals in the methods carry the same values as the public
 * constants.
 */
using System;
using System.Collections.Generic;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Tax.Euer;

public static class AnlagegutVorschlagBauer
{
	public const string GrundKeinBeleg = "AccountingLedger.FixedAssets.Reason.NoDocument";

	public const string GrundKeinWirtschaftsgut = "AccountingLedger.FixedAssets.Reason.NotAnAsset";

	public const string GrundStorniert = "AccountingLedger.FixedAssets.Reason.Cancelled";

	public const string GrundKeineAusgabe = "AccountingLedger.FixedAssets.Reason.NotAnExpense";

	public const string GrundAngabenFehlen = "AccountingLedger.FixedAssets.Reason.DetailsMissing";

	public const string AngabeNutzungsdauer = "AccountingLedger.FixedAssets.Missing.UsefulLife";

	public const string AngabeAnschaffungsdatum = "AccountingLedger.FixedAssets.Missing.AcquisitionDate";

	public const string AngabeSteuerstatus = "AccountingLedger.FixedAssets.Missing.VatStatus";

	public const string GrundVorsteueraufteilung = "PdfWatcher.Tax.AssetAllocationInvalid";

	public const string GrundGemischteNutzung = "PdfWatcher.Tax.AssetMixedUse";

	public const string AngabeAnschaffungskosten = "AccountingLedger.FixedAssets.Missing.AcquisitionCost";

	public const string AngabeAbgangsdatum = "AccountingLedger.FixedAssets.Missing.DisposalDate";

	public const string AngabeBezeichnung = "AccountingLedger.FixedAssets.Missing.Description";

	public const string AngabeRechenbarkeit = "AccountingLedger.FixedAssets.Missing.Computable";

	public const string AbgeleitetInbetriebnahme = "AccountingLedger.FixedAssets.Derived.PutIntoService";

	public const string AbgeleitetAfaBeginn = "AccountingLedger.FixedAssets.Derived.DepreciationStart";

	public const string AbgeleitetBezeichnung = "AccountingLedger.FixedAssets.Derived.Description";

	/// <summary>
	/// Stamped onto each draft as RegelVersion.
	/// </summary>
	public const string RegelVersion = "EUER_DE_2026_4";

	/// <summary>
	/// The rejections run in a fixed order, and the first match decides the reason. The VAT status
	/// feeds both the allocation check and Bemessung.
	/// </summary>
	public static AnlagegutVorschlag AusBeleg(BelegModel beleg, UmsatzsteuerStatusArt steuerstatus)
	{
		if (beleg == null)
		{
			return Ohne("AccountingLedger.FixedAssets.Reason.NoDocument");
		}
		if (!beleg.Wirtschaftsgut)
		{
			return Ohne("AccountingLedger.FixedAssets.Reason.NotAnAsset");
		}
		if (beleg.IstStorniert)
		{
			return Ohne("AccountingLedger.FixedAssets.Reason.Cancelled");
		}
		// A missing Belegtyp is compared as the enum's default value.
		if (beleg.Belegtyp.GetValueOrDefault() != BribeRio.SharedModels.Enums.Belegtyp.Ausgabe)
		{
			return Ohne("AccountingLedger.FixedAssets.Reason.NotAnExpense");
		}
		AnlageSteuerdaten anlageSteuerdaten = null;
		// With tax data, unusable JSON returns the mixed-use key, and any non-null result from the
		// quota check returns the allocation key.
		if (beleg.AnlageSteuerdatenJson != null)
		{
			AnlageSteuerdatenPruefung anlageSteuerdatenPruefung = AnlageSteuerdatenRegeln.Parse(beleg.AnlageSteuerdatenJson);
			if (!anlageSteuerdatenPruefung.IstBerechenbar)
			{
				return Ohne("PdfWatcher.Tax.AssetMixedUse");
			}
			anlageSteuerdaten = anlageSteuerdatenPruefung.Daten;
			if (AnlageSteuerdatenRegeln.PruefeBelegquoten(anlageSteuerdaten, beleg.BetrieblicherAnteilProzent, beleg.VorsteuerAbzugBetrieblichProzent) != null)
			{
				return Ohne("PdfWatcher.Tax.AssetAllocationInvalid");
			}
		}
		else
		{
			// The last argument marks input VAT as deductible for every status other than
			// Kleinunternehmer. A returned value means the split is invalid.
			if (VorsteuerAufteilung.Pruefe(beleg.BetrieblicherAnteilProzent, beleg.VorsteuerAbzugBetrieblichProzent, beleg.SteuerlicheAngabenNachweis, beleg.VorsteuerIstSonstigeLeistung, steuerstatus != UmsatzsteuerStatusArt.Kleinunternehmer).HasValue)
			{
				return Ohne("PdfWatcher.Tax.AssetAllocationInvalid");
			}
			decimal? betrieblicherAnteilProzent = beleg.BetrieblicherAnteilProzent;
			// Without tax data, any business share below 100 is rejected, so mixed use passes only
			// through tax data. A null share passes.
			if (betrieblicherAnteilProzent.HasValue && betrieblicherAnteilProzent.GetValueOrDefault() < 100m)
			{
				return Ohne("PdfWatcher.Tax.AssetMixedUse");
			}
		}
		List<string> fehlend = new List<string>();
		List<string> abgeleitet = new List<string>();
		// Without a date the draft carries default(DateTime) and a missing key. With a date, both
		// the put-into-service date and the depreciation start are taken from it.
		DateTime? dateTime = AnlageSteuerdatenRegeln.Erwerbsstichtag(beleg);
		bool hatDatum = dateTime.HasValue;
		if (!hatDatum)
		{
			fehlend.Add("AccountingLedger.FixedAssets.Missing.AcquisitionDate");
		}
		DateTime anschaffungsdatum = dateTime.GetValueOrDefault();
		if (hatDatum)
		{
			abgeleitet.Add("AccountingLedger.FixedAssets.Derived.PutIntoService");
			abgeleitet.Add("AccountingLedger.FixedAssets.Derived.DepreciationStart");
		}
		// A null or non-positive useful life becomes 0 and is reported as missing.
		int nutzungsdauer = beleg.NutzungsdauerMonate.GetValueOrDefault();
		if (nutzungsdauer <= 0)
		{
			fehlend.Add("AccountingLedger.FixedAssets.Missing.UsefulLife");
		}
		(decimal Nettoanschaffungskosten, decimal NichtAbziehbareUst, decimal Anschaffungskosten, string FehlenderSchritt) tupel = Bemessung(beleg, steuerstatus);
		// On failure Bemessung returns zero amounts and exactly one missing key, so at most one
		// cost-related key is added here.
		decimal netto = tupel.Nettoanschaffungskosten;
		decimal nichtAbziehbareUst = tupel.NichtAbziehbareUst;
		decimal anschaffungskosten = tupel.Anschaffungskosten;
		string fehlenderSchritt = tupel.FehlenderSchritt;
		if (fehlenderSchritt != null)
		{
			fehlend.Add(fehlenderSchritt);
		}
		// Takes the first non-blank text from category, payee and external invoice number. An
		// empty result adds no key here; PruefeVorAnlage reports it later.
		string bezeichnung = ErsterText(beleg.Kategorie, beleg.ZahlungsempfaengerName, beleg.ExterneRechnungsNr);
		if (bezeichnung.Length > 0)
		{
			abgeleitet.Add("AccountingLedger.FixedAssets.Derived.Description");
		}
		// Drafts are always linear. The business share comes from the tax data, or 100 without
		// them, which matches the earlier rejection of shares below 100.
		Anlagegut entwurf = new Anlagegut
		{
			FirmaId = beleg.FirmaId,
			Bezeichnung = bezeichnung,
			Anschaffungsdatum = anschaffungsdatum,
			InbetriebnahmeDatum = (hatDatum ? ((DateTime?)anschaffungsdatum) : null),
			AfaBeginn = anschaffungsdatum,
			AnschaffungskostenNetto = netto,
			NichtAbziehbareUst = nichtAbziehbareUst,
			Bemessungsgrundlage = anschaffungskosten,
			NutzungsdauerMonate = nutzungsdauer,
			Methode = AfaMethode.Linear,
			BetrieblicherAnteil = anlageSteuerdaten?.BetrieblicheNutzungProzent ?? 100m,
			AnlageSteuerdatenJson = beleg.AnlageSteuerdatenJson,
			QuellBelegId = beleg.Id,
			RegelVersion = "EUER_DE_2026_4"
		};
		// The draft is returned even when details are missing; only the flag and the reason show
		// that it cannot yet be proposed.
		return new AnlagegutVorschlag
		{
			IstVorschlagbar = (fehlend.Count == 0),
			Grund = ((fehlend.Count == 0) ? string.Empty : "AccountingLedger.FixedAssets.Reason.DetailsMissing"),
			Entwurf = entwurf,
			FehlendeAngaben = fehlend,
			AbgeleiteteAngaben = abgeleitet
		};
	}

	/// <summary>
	/// A null draft yields all four core keys. Otherwise each field is checked on its own, and an
	/// empty list means the draft is ready.
	/// </summary>
	public static IReadOnlyList<string> PruefeVorAnlage(Anlagegut gut)
	{
		List<string> fehlend = new List<string>();
		if (gut == null)
		{
			return new string[4]
			{
				"AccountingLedger.FixedAssets.Missing.Description",
				"AccountingLedger.FixedAssets.Missing.AcquisitionDate",
				"AccountingLedger.FixedAssets.Missing.UsefulLife",
				"AccountingLedger.FixedAssets.Missing.AcquisitionCost"
			};
		}
		if (string.IsNullOrWhiteSpace(gut.Bezeichnung))
		{
			fehlend.Add("AccountingLedger.FixedAssets.Missing.Description");
		}
		if (!TaxDatum.IstGesetzt(gut.Anschaffungsdatum) || !TaxDatum.IstGesetzt(gut.AfaBeginn))
		{
			fehlend.Add("AccountingLedger.FixedAssets.Missing.AcquisitionDate");
		}
		if (AfaRechner.BrauchtNutzungsdauer(gut.Methode) && gut.NutzungsdauerMonate <= 0)
		{
			fehlend.Add("AccountingLedger.FixedAssets.Missing.UsefulLife");
		}
		if (gut.Bemessungsgrundlage <= 0m)
		{
			fehlend.Add("AccountingLedger.FixedAssets.Missing.AcquisitionCost");
		}
		// Mirrors the check in Aus: proceeds other than zero without a disposal date need a date.
		if (!TaxDatum.IstGesetzt(gut.AbgangDatum) && gut.AbgangErloes.HasValue && gut.AbgangErloes.Value != 0m)
		{
			fehlend.Add("AccountingLedger.FixedAssets.Missing.DisposalDate");
		}
		// Runs only when no field is missing, using a financial year that starts in month 1 and
		// the current rule set.
		if (fehlend.Count == 0 && AnlagegutUmwandlung.Aus(gut, 1, AfaRegelwerk.Aktuell()).IstMangel)
		{
			fehlend.Add("AccountingLedger.FixedAssets.Missing.Computable");
		}
		return fehlend;
	}

	/// <summary>
	/// Amounts are taken as absolute values, so documents with negative signs still give positive
	/// costs.
	/// </summary>
	private static (decimal Nettoanschaffungskosten, decimal NichtAbziehbareUst, decimal Anschaffungskosten, string FehlenderSchritt) Bemessung(BelegModel b, UmsatzsteuerStatusArt status)
	{
		decimal netto = Math.Abs(b.Netto);
		decimal brutto = Math.Abs(b.Brutto);
		if (b.AnlageSteuerdatenJson != null)
		{
			// With tax data, only regular taxation and Kleinunternehmer can be computed; any other
			// status reports the missing VAT status.
			if (status != UmsatzsteuerStatusArt.Regelbesteuerung && status != UmsatzsteuerStatusArt.Kleinunternehmer)
			{
				return (Nettoanschaffungskosten: 0m, NichtAbziehbareUst: 0m, Anschaffungskosten: 0m, FehlenderSchritt: "AccountingLedger.FixedAssets.Missing.VatStatus");
			}
			AnlageSteuerdatenPruefung anlageSteuerdatenPruefung = AnlageSteuerdatenRegeln.Parse(b.AnlageSteuerdatenJson);
			if (!anlageSteuerdatenPruefung.IstBerechenbar)
			{
				return (Nettoanschaffungskosten: 0m, NichtAbziehbareUst: 0m, Anschaffungskosten: 0m, FehlenderSchritt: "AccountingLedger.FixedAssets.Missing.AcquisitionCost");
			}
			AnlageErwerbErgebnis anlageErwerbErgebnis = AnlageSteuerdatenRegeln.BerechneErwerb(netto, Math.Abs(b.Ust), brutto, anlageSteuerdatenPruefung.Daten, !(status == UmsatzsteuerStatusArt.Kleinunternehmer));
			// Rejects a result that cannot be computed or whose gross cost is below net. Example:
			// net 1,000 and cost 1,050 give 50 of non-deductible VAT.
			if (!anlageErwerbErgebnis.IstBerechenbar || anlageErwerbErgebnis.Anschaffungskosten < anlageErwerbErgebnis.AnschaffungskostenNetto)
			{
				return (Nettoanschaffungskosten: 0m, NichtAbziehbareUst: 0m, Anschaffungskosten: 0m, FehlenderSchritt: "AccountingLedger.FixedAssets.Missing.AcquisitionCost");
			}
			return (Nettoanschaffungskosten: anlageErwerbErgebnis.AnschaffungskostenNetto, NichtAbziehbareUst: anlageErwerbErgebnis.Anschaffungskosten - anlageErwerbErgebnis.AnschaffungskostenNetto, Anschaffungskosten: anlageErwerbErgebnis.Anschaffungskosten, FehlenderSchritt: null);
		}
		switch (status)
		{
		case UmsatzsteuerStatusArt.Regelbesteuerung:
			// Without an input-VAT share, the cost equals net and no VAT is added.
			if (netto <= 0m)
			{
				return (Nettoanschaffungskosten: 0m, NichtAbziehbareUst: 0m, Anschaffungskosten: 0m, FehlenderSchritt: "AccountingLedger.FixedAssets.Missing.AcquisitionCost");
			}
			decimal ust = Math.Abs(b.Ust);
			if (b.VorsteuerAbzugBetrieblichProzent.HasValue)
			{
				// The amounts must add up within 0.01. Net 1,000 plus VAT 190 matches a gross of
				// 1,190.01 but not 1,190.02.
				if (Math.Abs(netto + ust - brutto) > 0.01m)
				{
					return (Nettoanschaffungskosten: 0m, NichtAbziehbareUst: 0m, Anschaffungskosten: 0m, FehlenderSchritt: "AccountingLedger.FixedAssets.Missing.AcquisitionCost");
				}
				VorsteuerAufteilungErgebnis vorsteuerAufteilungErgebnis = VorsteuerAufteilung.Berechne(netto, ust, brutto, b.BetrieblicherAnteilProzent, b.VorsteuerAbzugBetrieblichProzent, b.SteuerlicheAngabenNachweis, vorsteuerAbziehbar: true, b.VorsteuerIstSonstigeLeistung);
				// Business costs below net are rejected. The amount above net counts as
				// non-deductible VAT.
				if (vorsteuerAufteilungErgebnis.BetrieblicheKosten < netto)
				{
					return (Nettoanschaffungskosten: 0m, NichtAbziehbareUst: 0m, Anschaffungskosten: 0m, FehlenderSchritt: "AccountingLedger.FixedAssets.Missing.AcquisitionCost");
				}
				return (Nettoanschaffungskosten: netto, NichtAbziehbareUst: vorsteuerAufteilungErgebnis.BetrieblicheKosten - netto, Anschaffungskosten: vorsteuerAufteilungErgebnis.BetrieblicheKosten, FehlenderSchritt: null);
			}
			return (Nettoanschaffungskosten: netto, NichtAbziehbareUst: 0m, Anschaffungskosten: netto, FehlenderSchritt: null);
		// The cost is always gross. Gross 1,190 with net 1,000 gives 190 non-deductible and net
		// 1,000. A net of 0, or a net not below gross, gives 0 non-deductible and net equal to
		// gross.
		case UmsatzsteuerStatusArt.Kleinunternehmer:
			if (brutto <= 0m)
			{
				return (Nettoanschaffungskosten: 0m, NichtAbziehbareUst: 0m, Anschaffungskosten: 0m, FehlenderSchritt: "AccountingLedger.FixedAssets.Missing.AcquisitionCost");
			}
			decimal nichtAbziehbar = ((netto > 0m && netto < brutto) ? (brutto - netto) : 0m);
			return (Nettoanschaffungskosten: brutto - nichtAbziehbar, NichtAbziehbareUst: nichtAbziehbar, Anschaffungskosten: brutto, FehlenderSchritt: null);
		default:
			return (Nettoanschaffungskosten: 0m, NichtAbziehbareUst: 0m, Anschaffungskosten: 0m, FehlenderSchritt: "AccountingLedger.FixedAssets.Missing.VatStatus");
		}
	}

	/// <summary>
	/// Returns the first candidate that is neither null nor whitespace, trimmed, or an empty string
	/// if there is none.
	/// </summary>
	private static string ErsterText(params string[] kandidaten)
	{
		foreach (string text in kandidaten)
		{
			if (!string.IsNullOrWhiteSpace(text))
			{
				return text.Trim();
			}
		}
		return string.Empty;
	}

	/// <summary>
	/// Leaves both key lists at their empty defaults.
	/// </summary>
	private static AnlagegutVorschlag Ohne(string grund)
	{
		return new AnlagegutVorschlag
		{
			IstVorschlagbar = false,
			Grund = grund,
			Entwurf = null
		};
	}
}
