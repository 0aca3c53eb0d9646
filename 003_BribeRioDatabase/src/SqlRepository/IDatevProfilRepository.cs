using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Reads take no id and writes are upserts, one profile per firm.
/// </summary>
public interface IDatevProfilRepository
{
    /// <summary>Profil der aktuellen Firma.</summary>
    Task<DatevProfil> GetByFirmaAsync();

    /// <summary>Anlegen oder aktualisieren.</summary>
    Task<DatevProfil> UpsertAsync(DatevProfil profil);
}
