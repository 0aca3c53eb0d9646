/*
 * Five single-method interfaces, each wrapping one asynchronous booking or insert whose method
 * name ends in Atomar or Exklusiv, so a consumer can depend on just the one operation it needs.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Reservierung;
using System.Threading.Tasks;

namespace BribeRio.Database.Lager
{
    public interface IBelegLagerRuecknahmeRepository
    {
        /// <summary>
        /// Uses the same VerkaufsBuchungsAuftrag and VerkaufsBuchungsErgebnis types for a receipt
        /// return.
        /// </summary>
        Task<VerkaufsBuchungsErgebnis> BucheBelegRuecknahmeAtomarAsync(VerkaufsBuchungsAuftrag auftrag);
    }

    public interface IEinkaufWareneingangAtomarRepository
    {
        Task<EinkaufWareneingangStand> BucheWareneingangAtomarAsync(EinkaufWareneingangAuftrag auftrag);
    }

    public interface IInventurKampagnenStartRepository
    {
        /// <summary>
        /// Has the same tuple return shape as InsertInventurExklusivAsync in IInventurRepository,
        /// but also takes a kampagneId.
        /// </summary>
        Task<(LagerplatzInventur, LagerplatzInventur)> InsertKampagnenInventurExklusivAsync(LagerplatzInventur kopf, int kampagneId);
    }

    public interface ILagerBestandPflegeRepository
    {
        Task<LagerBestandPflegeergebnis> PflegeBestandsfelderAtomarAsync(LagerBestandPflegeauftrag auftrag);
    }

    public interface ILagerBuchungAtomarRepository
    {
        /// <summary>
        /// Returns an int instead of the Lagerbewegung that was passed in.
        /// </summary>
        Task<int> BucheLagerbewegungAtomarAsync(Lagerbewegung bewegung);
    }
}
