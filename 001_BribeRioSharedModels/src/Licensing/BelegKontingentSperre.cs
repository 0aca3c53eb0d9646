using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Licensing;

/// <summary>
/// Sperrt das Anlegen von Belegen, sobald die Belegdecke des Tarifs im Monat erreicht ist.
/// Den Tarif meldet die Oberflaeche je Firma; gezaehlt wird ueber die mitgegebene
/// Zaehlfunktion.
/// </summary>
public static class BelegKontingentSperre
{
    /// <summary>Der gemeldete Lizenztyp je Firma.</summary>
    private static readonly ConcurrentDictionary<int, string> Tarife = new();

    /// <summary>
    /// Die Tarifangabe der Firma melden, sobald die Oberflaeche sie kennt. Ohne Meldung gibt
    /// es keine Grenze.
    /// </summary>
    public static void TarifMelden(int firmaId, string? lizenztyp)
    {
        // Non-positive ids and blank types are ignored. A blank report therefore keeps an earlier
        // entry, and only Vergessen removes it.
        if (firmaId <= 0 || string.IsNullOrWhiteSpace(lizenztyp))
            return;
        Tarife[firmaId] = lizenztyp.Trim();
    }

    public static void Vergessen(int firmaId) => Tarife.TryRemove(firmaId, out _);

    public static string? Tarif(int firmaId) =>
        Tarife.TryGetValue(firmaId, out string? wert) ? wert : null;

    /// <summary>
    /// Die Grenze je Monat fuer die Firma: die Ansichtsgrenze, falls gesetzt, sonst die
    /// feste Decke des Tarifs; null, wenn der Tarif keine Decke hat.
    /// </summary>
    public static int? Grenze(int firmaId)
    {
        // AnsichtGrenze is one static value shared by all firms. It replaces the cap of a capped
        // tariff but never gives an uncapped tariff a cap.
        if (BelegKontingent.JeMonat(Tarif(firmaId)) is not int fest)
            return null;
        return AnsichtGrenze ?? fest;
    }

    /// <summary>
    /// Einstellbare Grenze je Monat. Ist sie gesetzt, gilt sie statt der festen Decke des
    /// Tarifs, aber nur fuer Tarife, die eine Decke haben.
    /// </summary>
    public static int? AnsichtGrenze { get; set; }

    /// <summary>Der Anzeigename des gemeldeten Tarifs.</summary>
    public static string? Tarifname(int firmaId) =>
        Tarif(firmaId) is string tarif ? PaketFunktionsRegeln.Anzeigename(tarif) : null;

    /// <summary>
    /// Entscheidet, ob das Anlegen des Belegs <paramref name="neu"/> die Decke des
    /// Tarifs ueberstiege, und wirft dann <see cref="BelegKontingentErreichtException"/>.
    /// Die Zaehlung des Monats liefert der Aufrufer ueber <paramref name="zaehle"/>.
    /// </summary>
    public static async Task PruefeAsync(
        int firmaId,
        Dokument? neu,
        Func<DateTime, DateTime, Task<int>> zaehle,
        DateTime? jetzt = null)
    {
        if (zaehle is null)
            throw new ArgumentNullException(nameof(zaehle));

        // The jetzt parameter lets a caller pin the clock. The default is local time, not UTC.
        DateTime heute = jetzt ?? DateTime.Now;
        // Documents that do not count when created pass before any count is run.
        if (neu is null || !BelegKontingent.ZaehltBeimAnlegen(neu, heute))
            return;

        // Ansichtsgrenze zuerst, sonst die feste Decke des Tarifs; ohne feste Decke keine Sperre.
        int? grenze = Grenze(firmaId);
        // The count callback runs only when a cap applies.
        if (grenze is not int harteGrenze)
            return;

        var monat = BelegKontingent.PruefMonat(neu.Datum, heute).Value;
        DateTime von = monat.Item1;
        DateTime bis = monat.Item2;

        int verbraucht;
        try
        {
            verbraucht = await zaehle(von, bis).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Fail open: ist die Zaehlung nicht ermittelbar, wird der Beleg nicht gesperrt.
            System.Diagnostics.Trace.TraceWarning(
                "[Belegkontingent] Zählen fehlgeschlagen, Beleg wird nicht gesperrt: " +
                ex.GetType().Name + ": " + ex.Message);
            // Any exception from the count is logged and the document passes. A failing count
            // therefore never blocks creation.
            return;
        }

        // Verbraucht counts documents that already exist. With a cap of 50, a count of 49 lets the
        // 50th through, and a count of 50 blocks it.
        if (verbraucht >= harteGrenze)
            throw new BelegKontingentErreichtException(
                new BelegKontingentStand(harteGrenze, verbraucht, von),
                Tarifname(firmaId));
    }
}
