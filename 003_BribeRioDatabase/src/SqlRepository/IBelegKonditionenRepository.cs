/*
 * Declares async management of condition building blocks per DokumentArt: loading all of them or
 * only active ones, creating, updating and deleting by id.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;

namespace BribeRio.Database.SqlRepository;

public interface IBelegKonditionenRepository
{
    Task<List<BelegKonditionsBaustein>> LadeAlleAsync(DokumentArt art);
    Task<List<BelegKonditionsBaustein>> LadeAktiveAsync(DokumentArt art);
    Task<BelegKonditionsBaustein> AnlegenAsync(BelegKonditionsBaustein baustein);
    Task<BelegKonditionsBaustein> AktualisierenAsync(BelegKonditionsBaustein baustein);
    Task LoeschenAsync(int id);
    /// <summary>
    /// This call is also scoped to one DokumentArt and returns an int.
    /// </summary>
    Task<int> VorlagenAnlegenWennLeerAsync(DokumentArt art);
}
