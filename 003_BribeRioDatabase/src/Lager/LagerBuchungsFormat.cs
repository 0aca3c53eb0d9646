/*
 * Builds the JSON command for an atomic stock booking and validates its arguments first. It also
 * maps a stored stock movement back to its booking mode and reads the stock value confirmed by the
 * response. Invalid input throws before any command is built.
 */
using System;
using System.Globalization;
using BribeRio.SharedModels;
using Newtonsoft.Json.Linq;

namespace BribeRio.Database.Lager;

/// <summary>Baut und liest das unveränderliche Ledger-Kommando der atomaren Lagerbuchung.</summary>
internal static class LagerBuchungsFormat
{
	internal static JObject Erstelle(
		int firmaId, int produktId, string modus, int menge, int? von, int? nach,
		string referenz, string notiz, Guid userId, DateTime? datum = null, string? charge = null,
		string? seriennummer = null, DateTime? mhd = null, int? bestandVorher = null, int? bestandNachher = null)
	{
		// The quantity must be positive; only a correction (`kor`) may carry zero.
		if (menge < 0 || (menge == 0 && modus != "kor"))
		{
			throw new ArgumentOutOfRangeException(nameof(menge));
		}
		if (firmaId <= 0 || produktId <= 0 || userId == Guid.Empty)
		{
			throw new InvalidOperationException("Für die Lagerbuchung fehlen Firma, Artikel oder Benutzer.");
		}
		if (modus is not ("ein" or "aus" or "um" or "kor"))
		{
			throw new ArgumentOutOfRangeException(nameof(modus));
		}

		// `ein` needs only a target location and `aus` only a source, while `um` and `kor` need
		// both.
		var quelleNoetig = modus != "ein";
		var zielNoetig = modus != "aus";
		// Negative or missing locations are rejected; a transfer must move between two different
		// locations.
		if ((quelleNoetig && (von is null || von < 0)) ||
			(zielNoetig && (nach is null || nach < 0)) ||
			(modus == "um" && von == nach))
		{
			throw new InvalidOperationException("Die Lagerorte der Buchung sind ungültig.");
		}
		// A correction stays on one location above zero, and its quantity must equal the stock
		// change; for example, 10 before and 7 after requires a quantity of 3. The `long` cast
		// keeps the subtraction from overflowing.
		if (modus == "kor" && (von != nach || von <= 0 || bestandVorher is null || bestandNachher is null ||
			bestandNachher < 0 || Math.Abs((long)bestandNachher.Value - bestandVorher.Value) != menge))
		{
			throw new InvalidOperationException("Für die Bestandskorrektur fehlen der erwartete und der neue Bestand.");
		}

		// Each call creates a new `vorgang_id`, so two identical calls yield distinct commands.
		// Dates are written as UTC round-trip strings, and blank charge or serial numbers are
		// stored as null.
		return new JObject
		{
			["firma_id"] = firmaId,
			["produkt_id"] = produktId,
			["modus"] = modus,
			["menge"] = menge,
			["von"] = von,
			["nach"] = nach,
			["vorgang_id"] = Guid.NewGuid().ToString("D"),
			["benutzer_id"] = userId.ToString("D"),
			["datum"] = (datum ?? DateTime.UtcNow).ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
			["referenz"] = referenz ?? "",
			["notiz"] = notiz ?? "",
			["charge"] = string.IsNullOrWhiteSpace(charge) ? null : charge.Trim(),
			["seriennummer"] = string.IsNullOrWhiteSpace(seriennummer) ? null : seriennummer.Trim(),
			["mhd"] = mhd?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
			["bestand_vorher"] = bestandVorher,
			["bestand_nachher"] = bestandNachher,
		};
	}

	internal static string Modus(Lagerbewegung bewegung)
	{
		if (bewegung is null)
		{
			throw new ArgumentNullException(nameof(bewegung));
		}
		// Type and delta sign must agree; for example, a `Warenausgang` with a positive delta
		// throws, while a `Korrektur` accepts any sign, including zero.
		return (((LagerbewegungTyp)bewegung.BewegungTyp), bewegung.MengeDelta) switch
		{
			(LagerbewegungTyp.Wareneingang, > 0) => "ein",
			(LagerbewegungTyp.Warenausgang, < 0) => "aus",
			(LagerbewegungTyp.Umbuchung, > 0) => "um",
			(LagerbewegungTyp.Korrektur, _) => "kor",
			_ => throw new InvalidOperationException("Ungültiger Typ oder Mengenrichtung der atomaren Lagerbuchung."),
		};
	}

	internal static int LiesBestand(string antwort)
	{
		var token = JToken.Parse(antwort);
		// Only a bare JSON integer is accepted; `"42"` as a string or `null` throws.
		if (token.Type != JTokenType.Integer)
		{
			throw new InvalidOperationException("Die atomare Lagerbuchung hat keinen Bestandswert bestätigt.");
		}
		return token.Value<int>();
	}
}
