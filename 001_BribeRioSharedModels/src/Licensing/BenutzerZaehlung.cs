using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Licensing;

/// <summary>
/// Zaehlung der Benutzer, die einen Platz belegen: ein Benutzer belegt einen Platz,
/// solange er aktiv ist, und ein Benutzer ohne User_Id belegt ihn immer.
/// </summary>
public static class BenutzerZaehlung
{
    /// <summary>
    /// A null list gives 0. Null entries are skipped, and an entry with an empty User_Id counts
    /// even when inactive.
    /// </summary>
    public static int Belegt(IEnumerable<BenutzerFirma?>? benutzer) =>
        benutzer?.Count(b => b != null && (b.Aktiv || b.User_Id == Guid.Empty)) ?? 0;
}
