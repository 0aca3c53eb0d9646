using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Schutz des Beleganlegens gegen doppeltes Einfügen, wenn nach einer verlorenen,
/// aber serverseitig erfolgten Antwort wiederholt wird: ab dem zweiten Versuch wird
/// zuerst der schon angelegte Beleg gesucht.
/// </summary>
public static class BelegInsertWiederholung
{
    /// <summary>
    /// Umhüllt <paramref name="einfuegen"/> so, dass der erste Aufruf genau einen
    /// Einfügeversuch unternimmt und jeder folgende zuerst versucht, den schon
    /// angelegten Beleg wiederzufinden.
    /// </summary>
    /// <param name="einfuegen">unverändert erster Einfügeversuch</param>
    /// <param name="sucheSchonAngelegten">
    /// liest den schon angelegten Beleg wieder; muss auf eigenen Daten finden
    /// (<see cref="FindeEigenenBeleg"/>)
    /// </param>
    public static Func<Task<T>> MitVorabSuche<T>(
        Func<Task<T>> einfuegen,
        Func<Task<T>> sucheSchonAngelegten) where T : class
    {
        if (einfuegen == null)
        {
            throw new ArgumentNullException(nameof(einfuegen));
        }

        if (sucheSchonAngelegten == null)
        {
            throw new ArgumentNullException(nameof(sucheSchonAngelegten));
        }

        // The counter is captured once per wrapper and shared by all its calls. Each logical
        // insert needs its own wrapper.
        int versuch = 0;
        return async () =>
        {
            versuch++;
            // The first call always inserts without searching. Later calls insert again only if
            // the search finds nothing.
            if (versuch > 1)
            {
                T? schon = await sucheSchonAngelegten();
                if (schon != null)
                {
                    return schon;
                }
            }

            return await einfuegen();
        };
    }

    /// <summary>
    /// Sucht unter <paramref name="kandidaten"/> den selbst angelegten Beleg zu
    /// <paramref name="gesendet"/>: gleicher Mandant, Dokumenttyp, Nummer, Kunde,
    /// Anlage-Nutzer und Bruttobetrag (auf einen Cent genau). Bei mehreren Treffern
    /// wird die neueste Zeile genommen.
    /// </summary>
    public static Dokument? FindeEigenenBeleg(Dokument? gesendet, IEnumerable<Dokument>? kandidaten)
    {
        if (gesendet == null || kandidaten == null)
        {
            return null;
        }

        return kandidaten
            .Where(k => k != null
                && k.ID > 0
                && k.FirmaID == gesendet.FirmaID
                && string.Equals(
                    (k.DokumentTyp ?? string.Empty).Trim(),
                    (gesendet.DokumentTyp ?? string.Empty).Trim(),
                    StringComparison.OrdinalIgnoreCase)
                && k.Nr == gesendet.Nr
                && k.KundeId.GetValueOrDefault() == gesendet.KundeId.GetValueOrDefault()
                && Math.Abs(k.Brutto - gesendet.Brutto) <= 0.01m
                && k.User_Id == gesendet.User_Id)
            .OrderByDescending(k => k.ID)
            .FirstOrDefault();
    }
}
