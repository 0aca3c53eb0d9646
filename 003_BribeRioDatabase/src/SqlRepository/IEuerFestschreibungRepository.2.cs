using BribeRio.SharedModels.Tax.Euer;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Serverseitige EÜR-Festschreibung.
/// </summary>
public interface IEuerFestschreibungRepository
{
    /// <summary>Legt eine EÜR-Festschreibung samt ihrer Zeilen an.</summary>
    Task<EuerFestschreibungSchreibErgebnis> AnlegenAsync(
        EuerFestschreibung kopf, IEnumerable<EuerFestschreibungZeile> zeilen);

    /// <summary>Alle Festschreibungen eines Wirtschaftsjahres.</summary>
    Task<List<EuerFestschreibung>> GetFuerJahrAsync(int wirtschaftsjahr);

    /// <summary>Die geltende Festschreibung des Jahres.</summary>
    Task<EuerFestschreibung> GetGeltendeAsync(int wirtschaftsjahr);

    /// <summary>Alle Zeilen einer Festschreibung.</summary>
    Task<List<EuerFestschreibungZeile>> GetZeilenAsync(int festschreibungId);

    /// <summary>
    /// NurEinfuegen-Prüfung für den Speicherpfad der Festschreibung.
    /// </summary>
    Task<EuerNurEinfuegenBefund> NurEinfuegenGesichertAsync();
}
