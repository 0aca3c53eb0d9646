/*
 * Computes which of a user's reminders are due at a given moment and returns them as display
 * messages. It loads the user's reminders, then loads single appointments inside a time window and
 * expands series appointments into occurrences over the same window. Each reminder is matched to
 * its candidate appointments, and `KalenderErinnerungsRegel.IstFaellig` decides whether a
 * candidate is due. Age is added for birthday entries, and the result is sorted by start time.
 */
using BribeRio.SharedModels.Kalender;
using Enums = BribeRio.SharedModels.Enums;

namespace BribeRio.Database.Kalender;

/// <summary>Eine fällige Erinnerung für die Anzeige.</summary>
public sealed record KalenderErinnerungsMeldung(
	int ErinnerungId,
	int TerminId,
	string Titel,
	DateTime Beginn,
	DateTime Ende,
	bool Ganztaegig,
	bool IstGeburtstag,
	int? Alter,
	string Ort);

/// <summary>
/// Ermittelt die fälligen Erinnerungen des Benutzers aus Erinnerung, Termin und der rein
/// berechneten Geburtstagsregel.
/// </summary>
public static class KalenderErinnerungsPruefung
{
	public static async Task<List<KalenderErinnerungsMeldung>> FaelligeAsync(IKalenderRepository repo, Guid benutzer, DateTime jetzt)
	{
		var meldungen = new List<KalenderErinnerungsMeldung>();
		// With an empty user id or no reminders, an empty list is returned and no appointments are
		// loaded.
		if (benutzer == Guid.Empty)
		{
			return meldungen;
		}

		var erinnerungen = await repo.GetErinnerungenAsync(benutzer);
		if (erinnerungen.Count == 0)
		{
			return meldungen;
		}

		// Zeitfenster vom Vortag bis zum höchsten Vorlauf plus zwei Tage; Serienvorkommen
		// werden aus dem jeweiligen Stammsatz gebildet.
		var von = jetzt.Date.AddDays(-1);
		// For example, with a highest lead time of 7 days and `jetzt` at 10 March 14:00, the
		// window runs from 9 March 00:00 to 19 March 14:00.
		var bis = jetzt.Add(KalenderErinnerungsRegel.HoechsterVorlauf).AddDays(2);
		var terminBereich = await repo.GetTermineByRangeAsync(von, bis);
		// Series rows are excluded here because they come from the expansion below; grouping by id
		// keeps one entry if the range query returns an id twice.
		var einzel = terminBereich
			.Where(t => t.SerieId is null)
			.GroupBy(t => t.Id)
			.ToDictionary(g => g.Key, g => g.First());
		var serienTermine = await repo.GetSerienTermineAsync();
		var vorkommen = serienTermine.Count == 0
			? new List<KalenderVorkommen>()
			: KalenderSerienAuffaltung.Auffalten(
				serienTermine,
				(await repo.GetSerienAsync()).ToDictionary(s => s.Id),
				von,
				bis);
		// A lookup returns an empty sequence for an unknown key, so a reminder with no matching
		// appointment simply gets no candidates.
		var vorkommenNachTermin = vorkommen.ToLookup(v => v.SerienStartId);

		foreach (var erinnerung in erinnerungen)
		{
			// Kandidaten der Erinnerung: Einzeltermin aus dem Zeitfenster oder Vorkommen einer Serie.
			IEnumerable<(KalenderTermin Termin, DateTime Beginn)> kandidaten;
			// A matching single appointment takes precedence; only otherwise are series
			// occurrences started by that appointment id considered.
			if (einzel.TryGetValue(erinnerung.TerminId, out var einzelTermin))
			{
				kandidaten = new[] { (Termin: einzelTermin, Beginn: einzelTermin.StartZeit) };
			}
			else
			{
				kandidaten = vorkommenNachTermin[erinnerung.TerminId]
					.Select(v => (Termin: v.Termin, Beginn: v.Termin.StartZeit));
			}

			(KalenderTermin Termin, DateTime Beginn)? gefunden = null;
			// Deleted and cancelled appointments never trigger a reminder.
			foreach (var kandidat in kandidaten
				.Where(k => !k.Termin.Geloescht && k.Termin.Status != Enums.KalenderTerminStatus.Abgesagt)
				.OrderBy(k => k.Beginn))
			{
				if (KalenderErinnerungsRegel.IstFaellig(
					kandidat.Beginn, kandidat.Termin.EndeZeit, kandidat.Termin.Ganztaegig,
					erinnerung.MinutenVorher, erinnerung.AusgeloestAm, erinnerung.SnoozeBis, jetzt))
				{
					// Candidates are visited in ascending start order, so when several are due,
					// the latest-starting one is kept.
					gefunden = kandidat;
				}
			}

			if (gefunden is null)
			{
				continue;
			}

			var treffer = gefunden.Value;
			// Age is computed only for birthdays, from the birth year encoded in `ReferenzId` and
			// the year the occurrence begins.
			int? alter = treffer.Termin.IstGeburtstag
				? KalenderGeburtstag.Alter(KalenderGeburtstag.Geburtsjahr(treffer.Termin.ReferenzId), treffer.Beginn.Year)
				: null;
			meldungen.Add(new KalenderErinnerungsMeldung(
				erinnerung.Id,
				erinnerung.TerminId,
				treffer.Termin.Titel,
				treffer.Beginn,
				treffer.Termin.EndeZeit,
				treffer.Termin.Ganztaegig,
				treffer.Termin.IstGeburtstag,
				alter,
				treffer.Termin.Ort ?? ""));
		}

		return meldungen.OrderBy(m => m.Beginn).ToList();
	}
}
