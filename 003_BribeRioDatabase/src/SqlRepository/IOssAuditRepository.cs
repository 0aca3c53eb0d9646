using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.SqlRepository
{
	/// <summary>
	/// Das Änderungsprotokoll-OSS: nur anlegen und lesen, kein Ändern, kein Löschen.
	/// </summary>
	public interface IOssAuditRepository
	{
		/// <summary>Alle Einträge im Zeitraum, neueste zuerst.</summary>
		Task<IReadOnlyList<OssAuditEintrag>> GetAsync(DateTime vonUtc, DateTime bisUtc, int maxAnzahl = 500);

		/// <summary>Alle Einträge zu einem Beleg oder einem Geschäftsvorfall, neueste zuerst.</summary>
		Task<IReadOnlyList<OssAuditEintrag>> GetFuerEntitaetAsync(string entitaetsTyp, string entitaetsId, int maxAnzahl = 200);

		/// <summary>Schreibt einen Eintrag.</summary>
		Task<OssAuditEintrag> AddAsync(OssAuditEintrag eintrag);
	}
}
