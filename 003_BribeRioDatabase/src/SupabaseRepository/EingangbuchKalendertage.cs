using System.Collections.Concurrent;
using System.Reflection;
using BribeRio.SharedModels;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Der Rechnungseingangsbuch-Ausschnitt schreibt drei Kalendertage. Ein Datum, das nicht als reiner
/// Tag um Mitternacht UTC vorliegt, kann beim Schreiben gegen die Zeitzone des Servers auf einen
/// anderen Tag kippen.
/// - <see cref="Kalendertag"/> ist die kanonische Darstellung des Tages: nur Datum, explizit UTC.
/// - <see cref="FuerSchreiben"/> liefert den Beleg in dieser Form zum Schreiben.
/// </summary>
public static class EingangbuchKalendertage
{
    private const BindingFlags NurDieserTyp = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>Ist der Beleg schon normalisiert, der Beleg selbst; sonst eine Kopie, deren drei
    /// Kalendertage reine UTC-Tage sind.</summary>
    public static BelegModel FuerSchreiben(BelegModel beleg)
    {
        ArgumentNullException.ThrowIfNull(beleg);
        // An already normalised document is returned as the same instance, not as a copy.
        if (IstNormalisiert(beleg))
            return beleg;

        // Flache Kopie ohne die Abonnenten der Ereignisse des Originals.
        var kopie = KopieOhneEmpfaenger(beleg);
        kopie.Rechnungsdatum = Kalendertag(kopie.Rechnungsdatum);
        // Absent optional dates stay null and are not turned into a day.
        if (kopie.Zahlungsdatum is { } zahlung)
            kopie.Zahlungsdatum = Kalendertag(zahlung);
        if (kopie.EuerGesetzlicheFaelligkeit is { } faellig)
            kopie.EuerGesetzlicheFaelligkeit = Kalendertag(faellig);
        return kopie;
    }

    /// <summary>
    /// Eine flache <c>MemberwiseClone</c>-Kopie teilte die Abonnentenlisten der Ereignisse mit dem
    /// Original; die Kopie würde sonst in die Empfänger des Originals zurückmelden. Deshalb werden die
    /// Ereignisfelder der Kopie geleert.
    /// </summary>
    private static BelegModel KopieOhneEmpfaenger(BelegModel beleg)
    {
        // MemberwiseClone is protected, so it is called through reflection.
        var kopie = (BelegModel)FlacheKopie.Invoke(beleg, null)!;
        // The cache is keyed by the runtime type, so a derived document type gets its own list.
        foreach (var feld in Ereignisfelder.GetOrAdd(kopie.GetType(), SucheEreignisfelder))
            feld.SetValue(kopie, null);
        return kopie;
    }

    /// <summary>Die Delegatfelder hinter den Ereignissen des Typs und aller seiner Basistypen.</summary>
    private static FieldInfo[] SucheEreignisfelder(Type typ)
    {
        var felder = new List<FieldInfo>();
        // DeclaredOnly sees only one level, so each base type is searched on its own. Otherwise
        // private backing fields of inherited events would be missed.
        for (var t = typ; t is not null && t != typeof(object); t = t.BaseType)
        {
            foreach (var ereignis in t.GetEvents(NurDieserTyp))
            {
                // Only field-like events have a backing field with the event's name. Events with
                // custom add/remove have none and are skipped.
                var feld = t.GetField(ereignis.Name, NurDieserTyp);
                if (feld is not null && typeof(Delegate).IsAssignableFrom(feld.FieldType))
                    felder.Add(feld);
            }
        }
        return felder.ToArray();
    }

    private static readonly MethodInfo FlacheKopie = typeof(object)
        .GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance)!;
    private static readonly ConcurrentDictionary<Type, FieldInfo[]> Ereignisfelder = new();

    /// <summary>
    /// Leere Daten (<c>0001-01-01</c>) gelten als normalisiert; alles andere muss bereits ein reiner
    /// Kalendertag in UTC sein.
    /// </summary>
    public static bool IstNormalisiert(BelegModel beleg)
    {
        ArgumentNullException.ThrowIfNull(beleg);
        return IstKalendertag(beleg.Rechnungsdatum)
            && (beleg.Zahlungsdatum is not { } zahlung || IstKalendertag(zahlung))
            && (beleg.EuerGesetzlicheFaelligkeit is not { } faelligkeit || IstKalendertag(faelligkeit));
    }

    /// <summary>Der Kalendertag eines Werts; das leere Datum bleibt unverändert.</summary>
    public static DateTime Kalendertag(DateTime wert) => wert == DateTime.MinValue
        ? wert
        : PostgrestZeit.AlsDatum(wert);

    /// <summary>
    /// MinValue is accepted whatever its Kind. Otherwise a Local or Unspecified value, even at
    /// midnight, is not a calendar day.
    /// </summary>
    private static bool IstKalendertag(DateTime wert) => wert == DateTime.MinValue
        || wert.Kind == DateTimeKind.Utc && wert.TimeOfDay == TimeSpan.Zero;
}
