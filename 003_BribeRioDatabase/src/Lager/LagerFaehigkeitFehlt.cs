using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using BribeRio.Database.SupabaseRepository;

namespace BribeRio.Database.Lager;

/// <summary>
/// Erkennung, dass eine Lager-Fähigkeit in der Ziel-Datenbank nicht eingespielt ist.
/// </summary>
public static class LagerFaehigkeitFehlt
{
	/// <summary>SQL-Server-Fehlernummer bei ungültigem Objektnamen.</summary>
	private const int SqlFehlendesObjekt = 2812;

	/// <summary>
	/// <c>true</c>, wenn die Fehlerkette einen SQL-Server-Fehler 2812 enthält oder der Fehlertext
	/// auf ein fehlendes Datenbankobjekt hinweist.
	/// </summary>
	public static bool Ist(Exception ex)
	{
		if (ex is null)
		{
			return false;
		}

		// Walks the whole InnerException chain, so a 2812 wrapped by other exceptions is still
		// recognised.
		for (var e = ex; e is not null; e = e.InnerException!)
		{
			if (e is SqlException sql && sql.Number == SqlFehlendesObjekt)
			{
				return true;
			}
		}

		// Without that error number, the error text decides, which covers failures that carry no
		// SqlException.
		return SupabaseLagerFotoRepository.IstFehlendesObjekt(InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));
	}

	/// <summary>Meldung, dass die Funktion in dieser Datenbank fehlt.</summary>
	public static string Meldung(string funktion, Exception ex) =>
		$"[Lager] {funktion} fehlt in dieser Datenbank (Supabase-Migration nicht eingespielt) — bisheriger Weg: {ex.Message}";
}
