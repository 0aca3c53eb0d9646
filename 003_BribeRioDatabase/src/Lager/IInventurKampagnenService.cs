/*
 * Declares the asynchronous operations on an inventory campaign: creating it, loading its year,
 * state and scope, granting or recounting storage locations, managing its team and shelf
 * assignments, cancelling, closing and reopening it, and building report and value figures. Most
 * members take a kampagneId, and several write methods return the changed InventurKampagne. The
 * InventurKampagnenStand returned by KampagneLadenAsync can be passed on to
 * ZustaendigkeitenLadenAsync, WertzahlenLadenAsync and LiveLadenAsync, which take that type
 * instead of an id.
 */
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BribeRio.Database.Lager
{
    public interface IInventurKampagnenService
    {
        Task<InventurJahresAnsicht> JahrLadenAsync(int jahr);
        Task<InventurKampagnenStand> KampagneLadenAsync(int kampagneId);
        Task<InventurUmfangAuswahl> UmfangAuswahlLadenAsync();
        Task<InventurKampagne> AnlegenAsync(InventurKampagnenAnlage anlage);
        Task UmfangHinzufuegenAsync(int kampagneId, IEnumerable<int> lagerortIds);
        Task UmfangEntfernenAsync(int kampagneId, IEnumerable<int> lagerortIds);
        Task<InventurKampagne> StornierenAsync(int kampagneId, string grund);
        /// <summary>
        /// Takes the same campaign id and location ids as FreigebenAsync but returns an
        /// InventurFreigabePlan instead of an InventurFreigabeErgebnis.
        /// </summary>
        Task<InventurFreigabePlan> FreigabeVorschauAsync(int kampagneId, IEnumerable<int> lagerortIds);
        /// <summary>
        /// fortschritt defaults to null, so callers may leave out progress reporting; reported
        /// values are int.
        /// </summary>
        Task<InventurFreigabeErgebnis> FreigebenAsync(int kampagneId, IEnumerable<int> lagerortIds, IProgress<int> fortschritt = null);
        Task EinzelinventurUebernehmenAsync(int kampagneId, int inventurId);
        Task<InventurKampagne> AbschliessenAsync(int kampagneId);
        Task<IReadOnlyList<InventurTeamBenutzer>> AktiveBenutzerLadenAsync();
        Task<InventurZustaendigkeitenAnsicht> ZustaendigkeitenLadenAsync(InventurKampagnenStand stand);
        Task<InventurKampagnePerson> TeamBenutzerHinzufuegenAsync(int kampagneId, Guid benutzerId);
        Task<InventurKampagnePerson> TeamNameHinzufuegenAsync(int kampagneId, string name);
        Task TeamPersonUmbenennenAsync(int kampagneId, int personId, string name);
        Task TeamPersonEntfernenAsync(int kampagneId, int personId);
        /// <summary>
        /// personId is nullable, so null can be passed instead of a person; the result is an int.
        /// </summary>
        Task<int> RegaleZuweisenAsync(int kampagneId, IEnumerable<int> lagerortIds, int? personId);
        Task<InventurKampagne> VerantwortlichSetzenAsync(int kampagneId, Guid benutzerId);
        Task<InventurKampagneProtokollAnsicht> ProtokollLadenAsync(int kampagneId);
        Task<InventurKampagne> WiederOeffnenAsync(int kampagneId, string begruendung);
        /// <summary>
        /// Returns the same InventurFreigabeErgebnis type as FreigebenAsync and takes the same
        /// optional progress parameter.
        /// </summary>
        Task<InventurFreigabeErgebnis> ErneutZaehlenAsync(int kampagneId, IEnumerable<int> lagerortIds, IProgress<int> fortschritt = null);
        Task<InventurKampagnenBerichtGrundlage> BerichtsgrundlageLadenAsync(int kampagneId);
        Task<InventurWertzahlenAnsicht> WertzahlenLadenAsync(InventurKampagnenStand stand);
        /// <summary>
        /// An overload of the method two lines above that adds mitWertzahlen; both return
        /// InventurKampagnenBerichtGrundlage.
        /// </summary>
        Task<InventurKampagnenBerichtGrundlage> BerichtsgrundlageLadenAsync(int kampagneId, bool mitWertzahlen);
        Task<InventurLiveAnsicht> LiveLadenAsync(InventurKampagnenStand stand);
        /// <summary>
        /// Both lagerortIds and fortschritt default to null, so a call can pass only the campaign
        /// id.
        /// </summary>
        Task<InventurCloudSendeErgebnis> AnZaehlgeraeteSendenAsync(int kampagneId, IEnumerable<int> lagerortIds = null, IProgress<int> fortschritt = null);
    }
}
