/*
 * Turns one asset disposal into EÜR tax events for an inclusive date range. The AfaAnlagegut
 * overload first derives the disposal through AnlagenabgangRechner.Lage, which returns null
 * without a disposal date. An empty list comes back for a null disposal, an inverted range, or a
 * disposal date outside the range, comparing dates only.
 */
using System;
using System.Collections.Generic;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

public static class AnlagenabgangEreignisFabrik
{
	public static IReadOnlyList<EuerTaxEvent> FuerZeitraum(AfaAnlagegut gut, DateTime von, DateTime bis)
	{
		return FuerZeitraum(AnlagenabgangRechner.Lage(gut), von, bis);
	}

	public static IReadOnlyList<EuerTaxEvent> FuerZeitraum(Anlagenabgang abgang, DateTime von, DateTime bis)
	{
		if (abgang == null || von.Date > bis.Date || abgang.AbgangDatum.Date < von.Date || abgang.AbgangDatum.Date > bis.Date)
		{
			return Array.Empty<EuerTaxEvent>();
		}
		List<EuerTaxEvent> list = new List<EuerTaxEvent>(2);
		// Positive proceeds give a cash event that raises profit; zero or negative proceeds give
		// none.
		if (abgang.Erloes > 0m)
		{
			list.Add(new EuerTaxEvent
			{
				Quelle = EuerVorgangQuelle.Beleg,
				QuelleId = abgang.QuellBelegId,
				Nummer = abgang.QuellBelegId,
				Text = abgang.Bezeichnung,
				TaxCashFlowDate = abgang.AbgangDatum,
				Herkunft = ZeitachsenHerkunft.Berechnung,
				Periode = EuerPeriode.AusStichtag(abgang.AbgangDatum, abgang.WirtschaftsjahrBeginnMonat),
				Zahlbetrag = abgang.Erloes,
				Komponenten = new EuerTaxComponent[1]
				{
					new EuerTaxComponent
					{
						Feld = EuerFieldKey.AssetDisposalProceeds,
						Betrag = abgang.Erloes,
						Gewinnwirksam = true,
						Grundlage = "§ 4 Abs. 3 EStG"
					}
				}
			});
		}
		// A positive book value gives a non-cash event with a negative amount. Proceeds of 500 and
		// a book value of 800 therefore yield two events that net to -300.
		if (abgang.Restbuchwert > 0m)
		{
			list.Add(new EuerTaxEvent
			{
				Quelle = EuerVorgangQuelle.Beleg,
				QuelleId = abgang.QuellBelegId,
				Nummer = abgang.QuellBelegId,
				Text = abgang.Bezeichnung,
				TaxCashFlowDate = abgang.AbgangDatum,
				Herkunft = ZeitachsenHerkunft.Berechnung,
				Periode = EuerPeriode.AusStichtag(abgang.AbgangDatum, abgang.WirtschaftsjahrBeginnMonat),
				Zahlbetrag = 0m,
				IstUnbar = true,
				Komponenten = new EuerTaxComponent[1]
				{
					new EuerTaxComponent
					{
						Feld = EuerFieldKey.AssetDisposalBookValue,
						Betrag = -abgang.Restbuchwert,
						Gewinnwirksam = true,
						Grundlage = "§ 4 Abs. 3 Satz 3 EStG i. V. m. § 7 EStG"
					}
				}
			});
		}
		return list;
	}
}
