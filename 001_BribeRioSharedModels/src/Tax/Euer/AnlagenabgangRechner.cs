/*
 * Derives the disposal of a depreciated asset: its date, financial year, positive proceeds,
 * remaining book value and whether the disposal year's slice stays open. A Sammelposten item gets
 * a book value of 0 and no depreciation history. For other methods, AfaEreignisFabrik supplies the
 * history up to the disposal and AfaRechner turns it into the book value. AbgangsjahrZeitanteilig
 * reads the year-slice rule at the start of the disposal's financial year and is true only when
 * that value equals 1. Alle collects the disposals of every good that has one.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax.Euer;

public static class AnlagenabgangRechner
{
	public const string GrundlageErloes = "§ 4 Abs. 3 EStG";

	public const string GrundlageRestbuchwert = "§ 4 Abs. 3 Satz 3 EStG i. V. m. § 7 EStG";

	public static bool AbgangsjahrZeitanteilig(AfaRegelwerk regelwerk, DateTime abgangDatum, int wirtschaftsjahrBeginnMonat = 1)
	{
		if (regelwerk == null)
		{
			return false;
		}
		decimal? jahresscheibe = regelwerk.WertZumStichtag("AFA-ABGANG-JAHRESSCHEIBE", AbgangsregelStichtag(abgangDatum, wirtschaftsjahrBeginnMonat));
		return jahresscheibe == 1m;
	}

	public static DateTime? AbgangsregelStichtag(DateTime abgangDatum, int wirtschaftsjahrBeginnMonat = 1)
	{
		int beginnMonat = ((wirtschaftsjahrBeginnMonat < 1 || wirtschaftsjahrBeginnMonat > 12) ? 1 : wirtschaftsjahrBeginnMonat);
		int wirtschaftsjahr = EuerPeriode.AusStichtag(abgangDatum, beginnMonat).Wirtschaftsjahr;
		// A financial year below 1 cannot form a DateTime, so no reference date is returned.
		if (wirtschaftsjahr < 1)
		{
			return null;
		}
		return new DateTime(wirtschaftsjahr, beginnMonat, 1);
	}

	public static Anlagenabgang Lage(AfaAnlagegut gut)
	{
		if (gut?.AbgangDatum == null)
		{
			return null;
		}
		// A month outside 1..12 falls back to 1, the same as in AnlagegutUmwandlung.
		int beginnMonat = ((gut.WirtschaftsjahrBeginnMonat < 1 || gut.WirtschaftsjahrBeginnMonat > 12) ? 1 : gut.WirtschaftsjahrBeginnMonat);
		DateTime date = gut.AbgangDatum.Value.Date;
		int wirtschaftsjahr = EuerPeriode.AusStichtag(date, beginnMonat).Wirtschaftsjahr;
		if (gut.Methode == AfaMethode.Sammelposten)
		{
			return new Anlagenabgang
			{
				AbgangDatum = date,
				Wirtschaftsjahr = wirtschaftsjahr,
				Erloes = Positiv(gut.AbgangErloes),
				Restbuchwert = 0m,
				JahresscheibeOffen = false,
				Bezeichnung = (gut.Bezeichnung ?? string.Empty),
				QuellBelegId = gut.QuellBelegId,
				WirtschaftsjahrBeginnMonat = beginnMonat
			};
		}
		IReadOnlyList<AfaScheibe> verlauf = AfaEreignisFabrik.VerlaufBisAbgang(gut);
		// The slice stays open only when the disposal is not pro rata and the full history has a
		// slice with months in the disposal year.
		return new Anlagenabgang
		{
			AbgangDatum = date,
			Wirtschaftsjahr = wirtschaftsjahr,
			Erloes = Positiv(gut.AbgangErloes),
			Restbuchwert = AfaRechner.Restbuchwert(gut.Bemessungsgrundlage, verlauf),
			JahresscheibeOffen = (!gut.AbgangZeitanteilig && TraegtOffeneJahresscheibe(Verlauf(gut), wirtschaftsjahr)),
			Bezeichnung = (gut.Bezeichnung ?? string.Empty),
			QuellBelegId = gut.QuellBelegId,
			WirtschaftsjahrBeginnMonat = beginnMonat
		};
	}

	public static IReadOnlyList<Anlagenabgang> Alle(IEnumerable<AfaAnlagegut> gueter)
	{
		List<Anlagenabgang> abgaenge = new List<Anlagenabgang>();
		if (gueter == null)
		{
			return abgaenge;
		}
		foreach (AfaAnlagegut gut in gueter)
		{
			Anlagenabgang anlagenabgang = Lage(gut);
			if (anlagenabgang != null)
			{
				abgaenge.Add(anlagenabgang);
			}
		}
		return abgaenge;
	}

	private static IReadOnlyList<AfaScheibe> Verlauf(AfaAnlagegut gut)
	{
		return AfaEreignisFabrik.Verlauf(gut);
	}

	private static bool TraegtOffeneJahresscheibe(IReadOnlyList<AfaScheibe> verlauf, int abgangsWirtschaftsjahr)
	{
		foreach (AfaScheibe item in verlauf)
		{
			if (item.Wirtschaftsjahr == abgangsWirtschaftsjahr && item.Monate > 0)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Null, zero and negative amounts all become 0.
	/// </summary>
	private static decimal Positiv(decimal? betrag)
	{
		if (!betrag.HasValue || !(betrag.Value > 0m))
		{
			return 0m;
		}
		return betrag.Value;
	}
}
