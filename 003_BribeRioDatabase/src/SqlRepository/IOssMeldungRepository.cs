using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Persistenz der OSS-Sammelmeldungen und ihrer Datenzeilen.
/// </summary>
public interface IOssMeldungRepository
{
    /// <summary>Letzte (kanonische) Meldung eines Quartals, null wenn keine.</summary>
    Task<OssReturn?> GetMeldungAsync(int jahr, int quartal);

    /// <summary>Alle kanonischen Meldungen eines Jahres, Q1→Q4, jedes höchstens einmal.</summary>
    Task<IReadOnlyList<OssReturn>> GetMeldungenAsync(int jahr);

    /// <summary>Datenzeilen einer Meldung.</summary>
    Task<IReadOnlyList<OssReturnLine>> GetZeilenAsync(long meldungId);

    /// <summary>
    /// Legt eine Meldung samt ihren Datenzeilen an.
    /// </summary>
    Task<OssReturn> AddMeldungAsync(OssReturn meldung, IReadOnlyList<OssReturnLine> zeilen);

    /// <summary>
    /// Setzt den Status einer Meldung und vermerkt den Benutzer des Übergangs.
    /// Der Zeitpunkt kommt aus zeitpunktUtc (null → aktuelle UTC-Zeit).
    /// </summary>
    Task<OssReturn> SetzeStatusAsync(OssReturn meldung, OssReturnStatus nach, string benutzer,
        DateTime? zeitpunktUtc = default);

    /// <summary>
    /// Ersetzt die Meldung <paramref name="vorhanden"/> durch die neue Version
    /// <paramref name="neu"/> samt ihren Datenzeilen.
    /// </summary>
    Task<OssReturn> ErsetzeEntwurfAsync(OssReturn vorhanden, OssReturn neu, IReadOnlyList<OssReturnLine> zeilen);
}
