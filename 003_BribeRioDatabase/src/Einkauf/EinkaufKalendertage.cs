using System.Collections.Concurrent;
using System.Reflection;
using BribeRio.SharedModels;

namespace BribeRio.Database.Einkauf;

/// <summary>
/// Bereitet die Kalendertage einer Einkaufsbestellung für das Schreiben auf, sodass sie ohne Uhrzeit
/// gespeichert werden.
/// </summary>
public static class EinkaufKalendertage
{
    /// <summary>
    /// Die Spalten, die nur einen Kalendertag tragen.
    /// </summary>
    public static readonly IReadOnlyList<string> Spalten = new[]
    {
        nameof(EinkaufBestellung.RuecknahmeBis),
        nameof(EinkaufBestellung.GarantieBis),
        nameof(EinkaufBestellung.GutschriftAm),
        "bestaetigter_termin",
    };

    private const BindingFlags NurDieserTyp =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>
    /// MemberwiseClone is protected on object, so it is reached by reflection to copy any T.
    /// </summary>
    private static readonly MethodInfo FlacheKopie = typeof(object).GetMethod(
        nameof(MemberwiseClone), BindingFlags.Instance | BindingFlags.NonPublic)!;

    private static readonly ConcurrentDictionary<Type, FieldInfo[]> Ereignisfelder = new();

    /// <summary>
    /// Liefert die Bestellung für das Schreiben. Tragen alle Kalendertage schon keine Uhrzeit, ist es der Kopf
    /// selbst; sonst eine Kopie ohne Ereignisempfänger, deren Kalendertage auf das Datum gekürzt sind.
    /// </summary>
    public static EinkaufBestellung FuerSchreiben(EinkaufBestellung kopf)
    {
        if (kopf is null)
        {
            throw new ArgumentNullException(nameof(kopf));
        }

        // A time of day, or a Kind other than Utc, on any of the four values forces a copy. The
        // passed head itself is never altered.
        var hatUhrzeit = !IstKalendertag(kopf.RuecknahmeBis) || !IstKalendertag(kopf.GarantieBis)
            || !IstKalendertag(kopf.GutschriftAm) || !IstKalendertag(kopf.BestaetigterTermin);
        if (!hatUhrzeit)
        {
            return kopf;
        }

        var ohneUhrzeit = KopieOhneEmpfaenger(kopf);
        ohneUhrzeit.RuecknahmeBis = PostgrestZeit.AlsDatum(ohneUhrzeit.RuecknahmeBis);
        ohneUhrzeit.GarantieBis = PostgrestZeit.AlsDatum(ohneUhrzeit.GarantieBis);
        ohneUhrzeit.GutschriftAm = PostgrestZeit.AlsDatum(ohneUhrzeit.GutschriftAm);
        ohneUhrzeit.BestaetigterTermin = PostgrestZeit.AlsDatum(ohneUhrzeit.BestaetigterTermin);
        return ohneUhrzeit;
    }

    /// <summary>
    /// Eine flache Kopie, deren Ereignisfelder geleert sind.
    /// </summary>
    internal static T KopieOhneEmpfaenger<T>(T quelle) where T : class
    {
        // The copy shares every reference field with the source, including the event delegates
        // cleared below.
        var kopie = (T)FlacheKopie.Invoke(quelle, null)!;
        foreach (var ereignisfeld in Ereignisfelder.GetOrAdd(kopie.GetType(), SucheEreignisfelder))
        {
            ereignisfeld.SetValue(kopie, null);
        }

        return kopie;
    }

    /// <summary>
    /// Ob der Wert fehlt oder ein UTC-Zeitpunkt genau um Mitternacht ist.
    /// </summary>
    private static bool IstKalendertag(DateTime? wert) =>
        wert is not { } d || (d.Kind == DateTimeKind.Utc && d.TimeOfDay == TimeSpan.Zero);

    private static FieldInfo[] SucheEreignisfelder(Type typ)
    {
        var felder = new List<FieldInfo>();
        // GetEvents with DeclaredOnly sees one level only, so base types are walked too. Events
        // without a delegate field of the same name are skipped.
        for (var stufe = typ; stufe != null && stufe != typeof(object); stufe = stufe.BaseType)
        {
            foreach (var ereignis in stufe.GetEvents(NurDieserTyp))
            {
                if (stufe.GetField(ereignis.Name, NurDieserTyp) is { } feld
                    && typeof(Delegate).IsAssignableFrom(feld.FieldType))
                {
                    felder.Add(feld);
                }
            }
        }

        return [.. felder];
    }
}
