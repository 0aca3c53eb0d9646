namespace BribeRio.Database.Kalender;

/// <summary>
/// Wann eine In-App-Erinnerung zu einem Termin-Vorkommen fällig ist. AusgeloestAm hält den Beginn
/// des zuletzt gemeldeten Vorkommens (siehe ErinnerungGemeldetAsync).
/// </summary>
public static class KalenderErinnerungsRegel
{
	/// <summary>Längster Vorlauf einer Erinnerung; längere Vorläufe werden darauf begrenzt.</summary>
	public static readonly TimeSpan HoechsterVorlauf = TimeSpan.FromDays(7);

	/// <summary>
	/// Fällig ab Beginn minus Vorlauf bis zum Ende des Termins (ganztägig: bis Tagesende), solange
	/// dieses oder ein späteres Vorkommen noch nicht gemeldet wurde und kein Snooze läuft.
	/// </summary>
	public static bool IstFaellig(DateTime beginn, DateTime ende, bool ganztaegig, int minutenVorher,
		DateTime? ausgeloestAm, DateTime? snoozeBis, DateTime jetzt)
	{
		if (ausgeloestAm is DateTime gemeldet && gemeldet >= beginn)
		{
			return false;
		}
		if (snoozeBis is DateTime snooze && jetzt < snooze)
		{
			return false;
		}

		var vorlauf = TimeSpan.FromMinutes(Math.Max(0, minutenVorher));
		if (vorlauf > HoechsterVorlauf)
		{
			vorlauf = HoechsterVorlauf;
		}
		if (jetzt < beginn - vorlauf)
		{
			return false;
		}

		return ganztaegig
			? jetzt < beginn.Date.AddDays(1)
			: jetzt <= (ende > beginn ? ende : beginn);
	}
}
