/*
 * Declares storage for workshop work reports, mostly handled as ArbeitsberichtAggregate. Four
 * lookups return a nullable aggregate, and the filtered search returns plain Arbeitsbericht rows.
 * Further methods cover creation, draft saving, submission, completion, reopening and PDF status.
 */
using BribeRio.SharedModels.Arbeitsberichte;

namespace BribeRio.Database;

/// <summary>
/// Arbeitsberichte (Werkstatt): lesen, anlegen, abschließen und wieder öffnen.
/// </summary>
public interface IArbeitsberichtRepository
{
    Task<ArbeitsberichtAggregate?> GetByIdAsync(int id);
    Task<ArbeitsberichtAggregate?> GetByQrTokenAsync(string qrToken);
    Task<ArbeitsberichtAggregate?> GetByNummerAsync(string nummer);
    Task<ArbeitsberichtAggregate?> GetByLaufkarteIdAsync(int reparaturLaufkarteId);
    Task<IReadOnlyList<Arbeitsbericht>> SearchAsync(ArbeitsberichtFilter filter);
    /// <summary>
    /// Unlike the Get methods, both Ensure methods return a non-nullable aggregate.
    /// </summary>
    Task<ArbeitsberichtAggregate> EnsureInitialAsync(ArbeitsberichtAnlage anlage);
    Task<ArbeitsberichtAggregate> EnsureForLaufkarteAsync(ArbeitsberichtAnlage anlage, int reparaturLaufkarteId);
    Task SaveDraftAsync(ArbeitsberichtAggregate aggregate);
    Task<ArbeitsberichtAggregate> SubmitAsync(int arbeitsberichtId, ArbeitsberichtSubmit submit);
    /// <summary>
    /// The office editor is passed as both id and name, and the invoice document id may be null.
    /// </summary>
    Task MarkErledigtAsync(int arbeitsberichtId, int? rechnungDokumentId, int bueroBearbeiterId, string bueroBearbeiterName);
    Task ReopenAsync(int arbeitsberichtId, int bueroBearbeiterId, string bueroBearbeiterName, string grund);
    Task UpdatePdfStatusAsync(int arbeitsberichtId, ArbeitsberichtPdfStatus status, string pfad, string fehler, DateTime? erstelltAmUtc);
}
