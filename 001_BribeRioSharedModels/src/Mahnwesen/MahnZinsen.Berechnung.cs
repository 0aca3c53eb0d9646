using System.Linq;
using BribeRio.SharedModels.Services;

namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>
/// Eingabe einer Verzugszins-Berechnung: ein Dokument (Rechnung), sein fortgeschriebener Saldo,
/// der Kunde, ein von Hand korrigierter Vermerk zum Verzugsbeginn und der Stichtag.
/// </summary>
public sealed record MahnZinsEingabe
{
	/// <summary>Das Dokument, von dem der Verzugsbeginn abgeleitet wird — i.d.R. die Rechnung.</summary>
	public required Dokument Rechnung
	{
		get;
		init;
	}

	/// <summary>Fortgeschriebener Rechnungsstand bis zum Stichtag.</summary>
	public required OffenePostenErgebnis Saldo
	{
		get;
		init;
	}

	/// <summary>
	/// Zahlungszeilen, aus denen die datierten Zahlungen für die zinstragende Hauptforderung
	/// gebildet werden. Fehlen sie, gilt <see cref="Saldo"/>.<see cref="OffenePostenErgebnis.SummeZahlungen"/>
	/// als undatierte Zahlung.
	/// </summary>
	public IEnumerable<ZahlungseingangModel>? Zahlungszeilen
	{
		get;
		init;
	}

	/// <summary>Kundenstammdaten zur Bestimmung der Kundenart.</summary>
	public Kunde? Kunde
	{
		get;
		init;
	}

	/// <summary>
	/// Kundenart, von Hand gesetzt. Vorrang vor der Ableitung aus dem Kundenstamm.
	/// </summary>
	public Kundenart? KundenartVonHand
	{
		get;
		init;
	}

	/// <summary>Korrigierter Vermerk zum Verzugsbeginn; <c>null</c> = Fälligkeitstag.</summary>
	public VerzugsbeginnVermerk? Vermerk
	{
		get;
		init;
	}

	/// <summary>Der Verzugsbeginn beruht allein auf dem Fälligkeitstag — der Anwender hat ihn noch nicht bestätigt oder korrigiert.</summary>
	public bool VerzugsbeginnUngeprueft
	{
		get;
		init;
	}

	/// <summary>Letzter Tag des Zeitraums, bis zu dem verzinst wird.</summary>
	public required DateTime Stichtag
	{
		get;
		init;
	}

	/// <summary>Die zu verwendende Zinsvorgabe (Satz und Rechtsgrundlage).</summary>
	public MahnZinsVorgabe Vorgabe
	{
		get;
		init;
	}

	/// <summary>
	/// Gemahnter Hauptbetrag, falls abweichend vom offenen Betrag des fortgeschriebenen
	/// Rechnungsstands. Lässt er sich nicht aus den Zahlungen herleiten, entsteht
	/// <em>kein</em> datierter Zinsverlauf.
	/// </summary>
	public decimal? GemahnterBetrag
	{
		get;
		init;
	}
}

/// <summary>
/// Ergebnis einer Verzugszins-Berechnung zu einem Stichtag. <see cref="Tage"/> und
/// <see cref="Zinsen"/> sind die im Beleg zu druckenden Kolumnen.
/// </summary>
public sealed record MahnZinsErgebnis(
	VerzugszinsErgebnis Berechnung,
	Verzugsbeginn Verzugsbeginn,
	decimal Zuschlag,
	Kundenart Kundenart,
	bool Datiert,
	IReadOnlyList<MahnZinsHinweis> Hinweise,
	MahnZinsVorgabe Vorgabe)
{
	/// <summary>Der berechnete Verzugszins.</summary>
	public decimal Zinsen
		=> Berechnung.Zinsen;

	/// <summary>Kalendertage der Zinsperiode.</summary>
	public int Tage
		=> Berechnung.Tage;

	/// <summary>
	/// Entstand der Zinssatz aus dem gesetzlichen Basiszins.
	/// </summary>
	public bool Gesetzlich
		=> Vorgabe.Art == MahnZinsArt.Gesetzlich;
}

/// <summary>
/// Verzugszinsberechnung je Rechnung.
/// </summary>
public static class MahnZinsen
{
	/// <summary>Berechnet Verzugsbeginn, Resthauptforderung und Zinsen zum Stichtag.</summary>
	public static MahnZinsErgebnis Berechne(MahnZinsEingabe eingabe)
	{
		ArgumentNullException.ThrowIfNull(eingabe);
		ArgumentNullException.ThrowIfNull(eingabe.Rechnung);

		// A manually set customer type takes precedence over the one derived from the customer
		// record.
		var kundenArt = eingabe.KundenartVonHand ?? MahnKundenart.Bestimme(eingabe.Kunde);
		var zuschlag = MahnKundenart.Zuschlag(kundenArt);
		var verzugsbeginn = Verzugsbeginn.Ermittle(eingabe.Rechnung.Faelligkeitsdatum.Date, eingabe.Vermerk);
		var vorgabe = eingabe.Vorgabe;
		var saldo = eingabe.Saldo;

		var hinweise = new List<MahnZinsHinweis>();
		// Clamped at zero, so an overpaid invoice yields no interest via the early return below.
		var basisForderung = Math.Max(0m, eingabe.GemahnterBetrag ?? saldo.OffenerBetrag);
		if (vorgabe.Art == MahnZinsArt.Keine
			|| saldo.IstStorniert
			|| saldo.IstKulanz
			|| basisForderung <= 0.005m)
		{
			// The early return carries the due start date but no hints and reports Datiert as
			// true, even for an unknown customer type.
			return new MahnZinsErgebnis(
				VerzugszinsErgebnis.Keine with { Verzugsbeginn = verzugsbeginn.ErsterZinstag }, verzugsbeginn, zuschlag, kundenArt, true, hinweise, vorgabe);
		}

		if (vorgabe.Art == MahnZinsArt.Gesetzlich && kundenArt == Kundenart.Unbekannt)
		{
			// Ohne bekannte Kundenart lässt sich der Zuschlag nach § 288 BGB nicht sicher bestimmen.
			hinweise.Add(MahnZinsHinweis.KundenartUnbekannt);
		}

		// Berechnungsbasis ist die fortgeschriebene effektive Forderung; die Zahlungen werden
		// im Zinsverlauf abgezogen.
		var effektiveBasis = Math.Max(0m, saldo.EffektiveForderung);
		IReadOnlyList<DatierteZahlung> zahlungen;
		decimal undatiert;
		// Without payment rows the whole payment sum counts as undated; a nonzero sum then adds
		// ZahlungOhneDatum.
		if (eingabe.Zahlungszeilen == null)
		{
			zahlungen = Array.Empty<DatierteZahlung>();
			undatiert = saldo.SummeZahlungen;
		}
		else
		{
			zahlungen = DatierteZahlung.AusZeilen(eingabe.Zahlungszeilen, out undatiert);
		}
		// Only a fixed-rate setting passes a rate; for every other type this stays null.
		decimal? festzinssatz = vorgabe.Art == MahnZinsArt.Fest ? vorgabe.Satz : null;
		VerzugszinsErgebnis berechnung;
		// Reconciliation within half a cent: effective claim minus dated and undated payments must
		// equal the dunned amount. Example: 1000 − 300 dated − 200 undated = 500, matching a
		// dunned 500, so interest follows the payment dates; a dunned 450 falls through to the
		// flat branch.
		if (Math.Abs(effektiveBasis - zahlungen.Sum(z => z.Betrag) - undatiert - basisForderung) <= 0.005m)
		{
			berechnung = Verzugszinsen.BerechneAb(effektiveBasis, zahlungen, verzugsbeginn.ErsterZinstag, eingabe.Stichtag, zuschlag, festzinssatz, undatiert);
			if (undatiert != decimal.Zero)
			{
				hinweise.Add(MahnZinsHinweis.ZahlungOhneDatum);
			}
		}
		else
		{
			// Die Zahlungen ergeben die gemahnte Hauptforderung nicht: den ausgewiesenen
			// Betrag ohne Zahlungsverlauf verzinsen.
			berechnung = Verzugszinsen.BerechneAb(basisForderung, null, verzugsbeginn.ErsterZinstag, eingabe.Stichtag, zuschlag, festzinssatz);
			hinweise.Add(MahnZinsHinweis.BetragNichtAusZahlungen);
		}

		if (!verzugsbeginn.IstBestaetigt)
		{
			hinweise.Add(MahnZinsHinweis.VerzugsbeginnAngenommen);
		}
		// Only raised when there is no note, since a note means the start date was corrected by
		// hand.
		if (eingabe.VerzugsbeginnUngeprueft && eingabe.Vermerk == null)
		{
			hinweise.Add(MahnZinsHinweis.VerzugsbeginnUngeprueft);
		}
		if (verzugsbeginn.VorFaelligkeitBegrenzt)
		{
			hinweise.Add(MahnZinsHinweis.VerzugsbeginnVorFaelligkeit);
		}
		if (vorgabe.Art == MahnZinsArt.Gesetzlich && !Basiszins.IstHinterlegt(eingabe.Stichtag))
		{
			// Für den Stichtag ist kein Basiszins hinterlegt.
			hinweise.Add(MahnZinsHinweis.BasiszinsNichtHinterlegt);
		}

		// Derived from the hint list, so it must run after all hints are added; only these two
		// hints make the result undated.
		var datiert = !hinweise.Contains(MahnZinsHinweis.ZahlungOhneDatum)
			&& !hinweise.Contains(MahnZinsHinweis.BetragNichtAusZahlungen);

		return new MahnZinsErgebnis(berechnung, verzugsbeginn, zuschlag, kundenArt, datiert, hinweise, vorgabe);
	}
}
