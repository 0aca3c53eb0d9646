/*
 * Converts a stored Anlagegut into the AfaAnlagegut that the depreciation calculation works on, or
 * else into a result that carries only the first reason the conversion failed. Aus runs its checks
 * in a fixed order and stops at the first failure through Fehlt, which leaves Gut null. The checks
 * cover the tax data JSON, the method, the rule window, the disposal, the useful life, the
 * business share, the base, the GWG limit and the degressive rate. Rechenbeginn gives the
 * calculation start used by both Aus and ZugangJahr. DegressiverHoechstsatz gives the upper limit
 * that Aus checks a stated degressive rate against. The rule set may be null; every rule lookup
 * then yields nothing, so linear items still convert but methods that need rules are rejected.
 */
using System;
using BribeRio.SharedModels.Tax.Euer;

namespace BribeRio.SharedModels.Tax.Euer;

public static class AnlagegutUmwandlung
{
	public static AnlagegutUmwandlungsErgebnis Aus(Anlagegut gut, int wirtschaftsjahrBeginnMonat = 1, AfaRegelwerk regelwerk = null)
	{
		if (gut == null)
		{
			return Fehlt(AnlagegutUmwandlungsGrund.KeinAnlagegut);
		}
		// When this is set, the base is taken as stored further down and is not scaled by
		// BetrieblicherAnteil.
		bool mitSteuerdaten = false;
		// Tax data are checked only when the JSON is present; a null JSON skips both the parse and
		// the check for private assets.
		if (gut.AnlageSteuerdatenJson != null)
		{
			AnlageSteuerdatenPruefung anlageSteuerdatenPruefung = AnlageSteuerdatenRegeln.Parse(gut.AnlageSteuerdatenJson);
			if (!anlageSteuerdatenPruefung.IstBerechenbar)
			{
				return Fehlt(AnlagegutUmwandlungsGrund.SteuerdatenUnbrauchbar);
			}
			if (!AnlageSteuerdatenRegeln.IstBetriebsvermoegen(anlageSteuerdatenPruefung.Daten))
			{
				return Fehlt(AnlagegutUmwandlungsGrund.Privatvermoegen);
			}
			mitSteuerdaten = true;
		}
		// Sammelposten is tested before the switch so that it gets its own reason instead of
		// MethodeNichtRechenbar.
		if (gut.Methode == AfaMethode.Sammelposten)
		{
			return Fehlt(AnlagegutUmwandlungsGrund.GehoertInSammelposten);
		}
		switch (gut.Methode)
		{
		case AfaMethode.Linear:
		case AfaMethode.Degressiv:
		case AfaMethode.GeringwertigesWirtschaftsgut:
		case AfaMethode.Elektrofahrzeug:
			break;
		default:
			return Fehlt(AnlagegutUmwandlungsGrund.MethodeNichtRechenbar);
		}
		// Checks the date window and the required rule values for degressive and electric-vehicle
		// items; all other methods pass this step unchanged.
		AnlagegutUmwandlungsGrund anlagegutUmwandlungsGrund = PruefeFensterUndRegelwerk(gut, regelwerk);
		if (anlagegutUmwandlungsGrund != AnlagegutUmwandlungsGrund.Umwandelbar)
		{
			return Fehlt(anlagegutUmwandlungsGrund);
		}
		DateTime? abgangDatum = gut.AbgangDatum;
		// Only dates are compared, so a disposal on the same day as the calculation start is
		// accepted.
		if (abgangDatum.HasValue && gut.AbgangDatum!.Value.Date < Rechenbeginn(gut).Date)
		{
			return Fehlt(AnlagegutUmwandlungsGrund.AbgangUnbrauchbar);
		}
		// Without a disposal date, non-zero proceeds contradict each other and are rejected; null
		// or zero proceeds pass.
		abgangDatum = gut.AbgangDatum;
		if (!abgangDatum.HasValue)
		{
			decimal? abgangErloes = gut.AbgangErloes;
			if (abgangErloes.HasValue && gut.AbgangErloes!.Value != 0m)
			{
				return Fehlt(AnlagegutUmwandlungsGrund.AbgangUnbrauchbar);
			}
		}
		if (AfaRechner.BrauchtNutzungsdauer(gut.Methode) && gut.NutzungsdauerMonate <= 0)
		{
			return Fehlt(AnlagegutUmwandlungsGrund.NutzungsdauerUnbrauchbar);
		}
		// The range 0 to 100 is inclusive. A share of 0 passes here, but without tax data the base
		// then becomes 0 and fails the next check.
		if (gut.BetrieblicherAnteil < 0m || gut.BetrieblicherAnteil > 100m)
		{
			return Fehlt(AnlagegutUmwandlungsGrund.BetrieblicherAnteilUnbrauchbar);
		}
		// Example without tax data: a base of 333.33 at a share of 50 gives 166.665, which rounds
		// away from zero to 166.67. With approved tax data, or at a share of 100, the stored base
		// is used unchanged.
		decimal bemessungsgrundlage = ((!mitSteuerdaten && gut.BetrieblicherAnteil != 100m) ? Math.Round(gut.Bemessungsgrundlage * gut.BetrieblicherAnteil / 100m, 2, MidpointRounding.AwayFromZero) : gut.Bemessungsgrundlage);
		if (bemessungsgrundlage <= 0m)
		{
			return Fehlt(AnlagegutUmwandlungsGrund.BemessungsgrundlageUnbrauchbar);
		}
		// The limit is read at AfaBeginn and compared against the unscaled stored base. A value
		// equal to the limit passes, and a missing rule set or rule value is rejected.
		if (gut.Methode == AfaMethode.GeringwertigesWirtschaftsgut)
		{
			AfaRegel afaRegel = regelwerk?.ZumStichtag("AFA-GWG-GRENZE", gut.AfaBeginn);
			if (afaRegel == null || !afaRegel.Wert.HasValue)
			{
				return Fehlt(AnlagegutUmwandlungsGrund.GwgGrenzeNichtHinterlegt);
			}
			if (gut.Bemessungsgrundlage > afaRegel.Wert.Value)
			{
				return Fehlt(AnlagegutUmwandlungsGrund.GwgUeberDerGrenze);
			}
		}
		decimal? degressiverSatz = null;
		int? wechselLinearAb = null;
		// The stated rate must be positive and no higher than the maximum at the acquisition date.
		// A null maximum rejects the item.
		if (gut.Methode == AfaMethode.Degressiv)
		{
			decimal? hoechstsatz = DegressiverHoechstsatz(gut.Anschaffungsdatum, gut.NutzungsdauerMonate, regelwerk);
			if (!gut.AfaSatz.HasValue || gut.AfaSatz.Value <= 0m || !hoechstsatz.HasValue || gut.AfaSatz.Value > hoechstsatz.Value)
			{
				return Fehlt(AnlagegutUmwandlungsGrund.DegressivSatzUnzulaessig);
			}
			degressiverSatz = gut.AfaSatz.Value;
			wechselLinearAb = gut.WechselLinearAb;
		}
		// A month outside 1..12 falls back to 1, meaning a calendar financial year.
		int beginnMonat = ((wirtschaftsjahrBeginnMonat < 1 || wirtschaftsjahrBeginnMonat > 12) ? 1 : wirtschaftsjahrBeginnMonat);
		// Bemessungsgrundlage holds the possibly scaled base, while Anschaffungskosten keeps the
		// unscaled stored value. A missing QuellBelegId becomes 0. AbgangZeitanteilig is true only
		// when there is a disposal date and the rule set marks that year as pro rata.
		return new AnlagegutUmwandlungsErgebnis
		{
			Grund = AnlagegutUmwandlungsGrund.Umwandelbar,
			Gut = new AfaAnlagegut
			{
				Bezeichnung = gut.Bezeichnung ?? string.Empty,
				Bemessungsgrundlage = bemessungsgrundlage,
				Beginn = Rechenbeginn(gut),
				Anschaffungskosten = gut.Bemessungsgrundlage,
				NutzungsdauerMonate = gut.NutzungsdauerMonate,
				QuellBelegId = gut.QuellBelegId.GetValueOrDefault(),
				WirtschaftsjahrBeginnMonat = beginnMonat,
				Methode = gut.Methode,
				AbgangDatum = gut.AbgangDatum,
				AbgangErloes = gut.AbgangErloes,
				AbgangZeitanteilig = (gut.AbgangDatum.HasValue && AnlagenabgangRechner.AbgangsjahrZeitanteilig(regelwerk, gut.AbgangDatum.Value, beginnMonat)),
				DegressiverSatzProzent = degressiverSatz,
				WechselLinearAb = wechselLinearAb
			}
		};
	}

	/// <summary>
	/// An electric vehicle with a set acquisition date starts from that date; every other item, and
	/// a vehicle whose date is default(DateTime), starts from AfaBeginn.
	/// </summary>
	public static DateTime Rechenbeginn(Anlagegut gut)
	{
		if (gut.Methode == AfaMethode.Elektrofahrzeug && gut.Anschaffungsdatum != default(DateTime))
		{
			return gut.Anschaffungsdatum;
		}
		return gut.AfaBeginn;
	}

	/// <summary>
	/// Returns the earlier of two financial years: the one of the calculation start and the one of
	/// the acquisition date. An unset acquisition date leaves only the first.
	/// </summary>
	public static int ZugangJahr(Anlagegut gut, int wirtschaftsjahrBeginnMonat = 1)
	{
		int beginnMonat = ((wirtschaftsjahrBeginnMonat < 1 || wirtschaftsjahrBeginnMonat > 12) ? 1 : wirtschaftsjahrBeginnMonat);
		int wirtschaftsjahr = EuerPeriode.AusStichtag(Rechenbeginn(gut), beginnMonat).Wirtschaftsjahr;
		if (gut.Anschaffungsdatum == default(DateTime))
		{
			return wirtschaftsjahr;
		}
		return Math.Min(EuerPeriode.AusStichtag(gut.Anschaffungsdatum, beginnMonat).Wirtschaftsjahr, wirtschaftsjahr);
	}

	/// <summary>
	/// Returns null when the rule set, the rate rule or the cap rule is missing; otherwise
	/// Degressionsfenster combines both with the useful life.
	/// </summary>
	public static decimal? DegressiverHoechstsatz(DateTime anschaffung, int nutzungsdauerMonate, AfaRegelwerk regelwerk)
	{
		decimal? satz = regelwerk?.WertZumStichtag("AFA-DEGRESSIV-SATZ", anschaffung);
		decimal? deckel = regelwerk?.WertZumStichtag("AFA-DEGRESSIV-DECKEL", anschaffung);
		if (!satz.HasValue || !deckel.HasValue)
		{
			return null;
		}
		return Degressionsfenster.HoechstsatzProzent(satz.Value, deckel.Value, nutzungsdauerMonate);
	}

	/// <summary>
	/// The date window is checked before the rule values, so an item outside the window reports
	/// that reason even when rules are also missing.
	/// </summary>
	private static AnlagegutUmwandlungsGrund PruefeFensterUndRegelwerk(Anlagegut gut, AfaRegelwerk regelwerk)
	{
		switch (gut.Methode)
		{
		case AfaMethode.Degressiv:
			if (!Degressionsfenster.Fuer(gut.Anschaffungsdatum).HasValue)
			{
				return AnlagegutUmwandlungsGrund.DegressivAusserhalbFenster;
			}
			if (regelwerk?.WertZumStichtag("AFA-DEGRESSIV-SATZ", gut.Anschaffungsdatum) == null || regelwerk?.WertZumStichtag("AFA-DEGRESSIV-DECKEL", gut.Anschaffungsdatum) == null)
			{
				return AnlagegutUmwandlungsGrund.MethodeNichtRechenbar;
			}
			return AnlagegutUmwandlungsGrund.Umwandelbar;
		case AfaMethode.Elektrofahrzeug:
			if (!ElektrofahrzeugStaffel.Gilt(gut.Anschaffungsdatum))
			{
				return AnlagegutUmwandlungsGrund.ElektrofahrzeugAusserhalbFenster;
			}
			if (regelwerk?.WertZumStichtag("AFA-EFAHRZEUG-SONDERABSCHREIBUNG", gut.Anschaffungsdatum) == null)
			{
				return AnlagegutUmwandlungsGrund.MethodeNichtRechenbar;
			}
			return AnlagegutUmwandlungsGrund.Umwandelbar;
		default:
			return AnlagegutUmwandlungsGrund.Umwandelbar;
		}
	}

	private static AnlagegutUmwandlungsErgebnis Fehlt(AnlagegutUmwandlungsGrund grund)
	{
		return new AnlagegutUmwandlungsErgebnis
		{
			Grund = grund,
			Gut = null
		};
	}
}
