namespace BribeRio.Database;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using BribeRio.SharedModels;

/// <summary>
/// Wiederholungsschutz beim Beleganlegen für den Fall, dass eine Verbindung abbricht
/// oder scheinbar abbricht, obwohl der Beleg bereits angelegt ist. Ab dem zweiten
/// Versuch wird zuerst nach einem schon angelegten, gleichartigen Beleg gesucht;
/// nur wenn keiner gefunden wird, wird erneut eingefügt.
/// </summary>
public static class BelegInsertWiederholung
{
    /// <param name="einfuegen">
    /// Die eigentliche Datenbankoperation.
    /// </param>
    /// <param name="sucheSchonAngelegten">
    /// Findet einen möglicherweise bereits angelegten, gleichartigen Beleg.
    /// </param>
    public static Func<Task<T?>> MitVorabSuche<T>(
        Func<Task<T?>> einfuegen,
        Func<Task<T?>> sucheSchonAngelegten)
        where T : class
    {
        if (einfuegen is null) throw new ArgumentNullException(nameof(einfuegen));
        if (sucheSchonAngelegten is null) throw new ArgumentNullException(nameof(sucheSchonAngelegten));

        // The counter is captured by the returned delegate; each delegate from MitVorabSuche
        // counts its own attempts.
        int versuch = 0;
        return async () =>
        {
            versuch++;
            // The first attempt inserts directly; from the second on, a record created by an
            // earlier attempt is returned instead of inserting again.
            if (versuch > 1)
            {
                var vorhanden = await sucheSchonAngelegten();
                if (vorhanden is not null) return vorhanden;
            }
            return await einfuegen();
        };
    }

    /// <summary>
    /// Sucht unter den Kandidaten einen Beleg, der der Anlage eindeutig zugeordnet
    /// werden kann: gleiche Firma, Belegart, Nummer, Benutzer, Kunde und Bruttosumme
    /// (bis auf einen Cent). Der neueste Datensatz gewinnt dabei.
    /// </summary>
    public static Dokument? FindeEigenenBeleg(
        Dokument? gesendet,
        IEnumerable<Dokument?>? kandidaten)
    {
        if (gesendet is null || kandidaten is null) return null;

        return kandidaten
            .Where(k =>
                k is not null
                && k.ID > 0
                && k.FirmaID == gesendet.FirmaID
                && string.Equals(
                    (k.DokumentTyp ?? string.Empty).Trim(),
                    (gesendet.DokumentTyp ?? string.Empty).Trim(),
                    StringComparison.OrdinalIgnoreCase)
                && k.Nr == gesendet.Nr
                && k.User_Id == gesendet.User_Id
                && k.KundeId.GetValueOrDefault() == gesendet.KundeId.GetValueOrDefault()
                && Math.Abs(k.Brutto - gesendet.Brutto) <= 0.01m)
            .OrderByDescending(k => k!.ID)
            .FirstOrDefault();
    }
}
