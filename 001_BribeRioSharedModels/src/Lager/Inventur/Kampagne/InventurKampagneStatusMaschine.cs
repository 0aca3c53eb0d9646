using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
	/// <summary>
	/// Die REINE Regel, die über die Änderung einer Kampagne entscheidet – ohne UI, ohne
	/// Datenbank, ohne Zeit-Abhängigkeit.
	/// <para>
	/// Reine Funktion ⇒ die gesamte Übergangsmatrix lässt sich prüfen, ohne eine Maske zu
	/// öffnen.
	/// </para>
	/// </summary>
	public static class InventurKampagneStatusMaschine
	{
		public static bool IstEndzustand( InventurKampagneStatus status )
			=> status == InventurKampagneStatus.Abgeschlossen || status == InventurKampagneStatus.Storniert;

		/// <summary>
		/// The order of the checks matters. WiederOeffnen must be tested before the end-state
		/// check, because Abgeschlossen is an end state and would otherwise always be refused.
		/// </summary>
		public static InventurKampagneUebergang Pruefe( InventurKampagneStatus aktuell, InventurKampagneSchritt schritt )
		{
			// Wiederöffnen ist NUR aus Abgeschlossen heraus erlaubt – eine stornierte
			// Kampagne bleibt storniert.
			if ( schritt == InventurKampagneSchritt.WiederOeffnen )
				return aktuell == InventurKampagneStatus.Abgeschlossen
					? InventurKampagneUebergang.Ok(InventurKampagneStatus.Laufend)
					: InventurKampagneUebergang.Nein(aktuell, "Nur eine abgeschlossene Inventur-Kampagne kann wieder geöffnet werden.");

			// Endzustände: keine Änderung mehr.
			if ( IstEndzustand(aktuell) )
			{
				// Only Abgeschlossen and Storniert reach this point, so the either/or wording is
				// complete.
				string wortlaut = aktuell == InventurKampagneStatus.Abgeschlossen ? "abgeschlossen" : "storniert";

				return InventurKampagneUebergang.Nein(aktuell, $"Die Inventur-Kampagne ist bereits {wortlaut} und kann nicht mehr verändert werden.");
			}

			switch ( schritt )
			{
				case InventurKampagneSchritt.UmfangAendern:
					return InventurKampagneUebergang.Ok(aktuell);

				case InventurKampagneSchritt.ZustaendigkeitenAendern:
					return InventurKampagneUebergang.Ok(aktuell);

				// Allowed from both Vorbereitung and Laufend. From Laufend it changes nothing and
				// still counts as allowed.
				case InventurKampagneSchritt.Freigeben:
					return InventurKampagneUebergang.Ok(InventurKampagneStatus.Laufend);

				case InventurKampagneSchritt.Abschliessen:
					// This message assumes Vorbereitung. It holds because end states were already
					// refused above.
					return aktuell == InventurKampagneStatus.Laufend
						? InventurKampagneUebergang.Ok(InventurKampagneStatus.Abgeschlossen)
						: InventurKampagneUebergang.Nein(aktuell, "Eine Kampagne in Vorbereitung hat noch nichts gezählt. Zuerst Regale freigeben.");

				case InventurKampagneSchritt.Stornieren:
					return aktuell == InventurKampagneStatus.Vorbereitung
						? InventurKampagneUebergang.Ok(InventurKampagneStatus.Storniert)
						: InventurKampagneUebergang.Nein(aktuell, "Eine laufende Kampagne kann nicht storniert werden. Stornieren Sie stattdessen die einzelnen Sitzungen.");

				// Catches integers cast to the enum that it does not define. ErlaubteSchritte only
				// passes defined values, so it never lands here.
				default:
					return InventurKampagneUebergang.Nein(aktuell, $"Unbekannter Schritt: {schritt}");
			}
		}

		/// <summary>
		/// Alle aus <paramref name="aktuell"/> erlaubten Schritte – für Menüs und die
		/// Übergangsmatrix-Prüfung.
		/// </summary>
		public static IReadOnlyList<InventurKampagneSchritt> ErlaubteSchritte( InventurKampagneStatus aktuell )
			=> System.Enum.GetValues(typeof(InventurKampagneSchritt))
						 .Cast<InventurKampagneSchritt>()
						 .Where(s => Pruefe(aktuell, s).Erlaubt)
						 .ToList();
	}
}
