/*
 * Declares the async contract for an inventory campaign: loading year, campaign and scope views,
 * creating it and changing its scope of storage locations, releasing, closing, cancelling and
 * reopening it, managing the team and shelf assignments, and loading log, report and live data or
 * sending to counting devices. Most operations take a campaign by its int id, while a few loaders
 * take an InventurKampagnenStand instead.
 */
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.Database.Lager;

/// <summary>
/// Orchestrierung der SAP-artigen Inventurkampagne.
/// </summary>
public interface IInventurKampagnenService
{
    // ---------------------------------------------------------------
    // Lesen
    // ---------------------------------------------------------------
    Task<InventurJahresAnsicht> JahrLadenAsync(int jahr);
    /// <summary>
    /// Returns the InventurKampagnenStand type that the responsibility, value and live loaders
    /// below take in place of an id.
    /// </summary>
    Task<InventurKampagnenStand> KampagneLadenAsync(int kampagneId);
    Task<InventurUmfangAuswahl> UmfangAuswahlLadenAsync();

    // ---------------------------------------------------------------
    // Anlegen / Umfang / Stornieren
    // ---------------------------------------------------------------
    Task<InventurKampagne> AnlegenAsync(InventurKampagnenAnlage anlage);
    /// <summary>
    /// Scope changes are given as storage-location ids, and removal takes the same shape.
    /// </summary>
    Task UmfangHinzufuegenAsync(int kampagneId, IEnumerable<int> lagerortIds);
    Task UmfangEntfernenAsync(int kampagneId, IEnumerable<int> lagerortIds);
    /// <summary>
    /// Cancelling needs a reason string and returns the campaign.
    /// </summary>
    Task<InventurKampagne> StornierenAsync(int kampagneId, string grund);

    // ---------------------------------------------------------------
    // Freigabe
    // ---------------------------------------------------------------
    Task<InventurFreigabePlan> FreigabeVorschauAsync(int kampagneId, IEnumerable<int> lagerortIds);
    /// <summary>
    /// Takes the same campaign and location ids as FreigabeVorschauAsync, so the preview and the
    /// release can cover one set of locations; the progress reporter is optional and reports int
    /// values.
    /// </summary>
    Task<InventurFreigabeErgebnis> FreigebenAsync(int kampagneId, IEnumerable<int> lagerortIds,
        IProgress<int> fortschritt = null);
    Task EinzelinventurUebernehmenAsync(int kampagneId, int inventurId);
    Task<InventurKampagne> AbschliessenAsync(int kampagneId);

    // ---------------------------------------------------------------
    // Team / Zuständigkeiten
    // ---------------------------------------------------------------
    Task<IReadOnlyList<InventurTeamBenutzer>> AktiveBenutzerLadenAsync();
    Task<InventurZustaendigkeitenAnsicht> ZustaendigkeitenLadenAsync(InventurKampagnenStand stand);
    /// <summary>
    /// A team member can be added from a user Guid or from a free name, and both calls return an
    /// InventurKampagnePerson.
    /// </summary>
    Task<InventurKampagnePerson> TeamBenutzerHinzufuegenAsync(int kampagneId, Guid benutzerId);
    Task<InventurKampagnePerson> TeamNameHinzufuegenAsync(int kampagneId, string name);
    /// <summary>
    /// Persons are then addressed by an int id, not by the user Guid.
    /// </summary>
    Task TeamPersonUmbenennenAsync(int kampagneId, int personId, string name);
    Task TeamPersonEntfernenAsync(int kampagneId, int personId);
    /// <summary>
    /// personId is nullable, so the signature allows a call without a person.
    /// </summary>
    Task<int> RegaleZuweisenAsync(int kampagneId, IEnumerable<int> lagerortIds, int? personId);
    Task<InventurKampagne> VerantwortlichSetzenAsync(int kampagneId, Guid benutzerId);

    // ---------------------------------------------------------------
    // Protokoll
    // ---------------------------------------------------------------
    Task<InventurKampagneProtokollAnsicht> ProtokollLadenAsync(int kampagneId);

    // ---------------------------------------------------------------
    // Erneuerung / Wiedereröffnung / Berichtsgrundlage
    // ---------------------------------------------------------------
    Task<InventurKampagne> WiederOeffnenAsync(int kampagneId, string begruendung);
    /// <summary>
    /// Has the same parameters and result type as FreigebenAsync.
    /// </summary>
    Task<InventurFreigabeErgebnis> ErneutZaehlenAsync(int kampagneId, IEnumerable<int> lagerortIds,
        IProgress<int> fortschritt = null);
    Task<InventurKampagnenBerichtGrundlage> BerichtsgrundlageLadenAsync(int kampagneId);
    Task<InventurWertzahlenAnsicht> WertzahlenLadenAsync(InventurKampagnenStand stand);
    /// <summary>
    /// Overload of the loader above with an added flag for value figures.
    /// </summary>
    Task<InventurKampagnenBerichtGrundlage> BerichtsgrundlageLadenAsync(int kampagneId, bool mitWertzahlen);

    // ---------------------------------------------------------------
    // Live-Ansicht
    // ---------------------------------------------------------------
    Task<InventurLiveAnsicht> LiveLadenAsync(InventurKampagnenStand stand);

    // ---------------------------------------------------------------
    // Zählgeräte-Cloud
    // ---------------------------------------------------------------
    Task<InventurCloudSendeErgebnis> AnZaehlgeraeteSendenAsync(int kampagneId,
        IEnumerable<int> lagerortIds = null, IProgress<int> fortschritt = null);
}
