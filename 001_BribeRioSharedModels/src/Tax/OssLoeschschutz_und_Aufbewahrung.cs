using System;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Das Ergebnis einer Loeschpruefung.
///
/// Eine nackte Ja/Nein-Antwort taugt nicht: der Aufrufer muss sagen koennen,
/// <i>warum</i> nicht geloescht wird und bis wann die Sperre gilt. Derselbe
/// Wert erscheint in der Meldung an den Anwender und im Protokoll.
/// </summary>
public sealed class OssLoeschPruefung
{
    /// <summary>
    /// Only Erlaubt allows deletion; every locked decision, and any value added to the enum later,
    /// blocks it.
    /// </summary>
    public bool DarfLoeschen => Entscheidung == OssLoeschEntscheidung.Erlaubt;

    public OssLoeschEntscheidung Entscheidung { get; init; }

    /// <summary>
    /// Ende der Aufbewahrung. <c>null</c> heisst: keine datumsgebundene Sperre --
    /// die Sperre wirkt trotzdem.
    /// </summary>
    public DateTime? AufbewahrungBis { get; init; }

    /// <summary>Der Grund, vor allem der gesperrte. Steht immer in der Meldung.</summary>
    public string Grund { get; init; } = string.Empty;
}

/// <summary>
/// Die Aufbewahrungsfrist und ihre Pruefung.
///
/// Warum reine Funktionen ohne Zugriff auf die Datenbank oder die Zeit: der
/// Aufruf an "heute" gehoert an den Rand. Drinnen muss die Frist damit ohne
/// Uhr pruefbar sein -- sonst haengt jeder Test am Tag der Ausfuehrung.
///
/// Warum zehn Jahre: AO § 147 Absatz 3 nennt als Beginn das Ende des
/// Kalenderjahres, in dem die Aufzeichnung entstanden ist. Die Zahl wird an
/// dieser einen Stelle benannt, damit kein zweiter Wert daneben entsteht.
/// </summary>
public static class OssAufbewahrung
{
    /// <summary>
    /// Zehn Jahre (§ 147 Abs. 3 AO).
    /// </summary>
    public const int AufbewahrungsJahre = 10;

    /// <summary>
    /// Das Ende der Aufbewahrung: der 31.12. des Kalenderjahres, in dem
    /// <paramref name="stichtag"/> liegt, zuzueglich der Aufbewahrungsjahre.
    /// </summary>
    public static DateTime BerechneEnde(DateTime stichtag)
        => new(stichtag.Year + AufbewahrungsJahre, 12, 31);

    /// <summary>
    /// Darf diese OSS-Aufzeichnung geloescht werden?
    ///
    /// Die Prufung ist bewusst die einzige Stelle dafuer: der Loeschschalter,
    /// die Stornoroutine und ein kuenftiger Datenbereinigungslauf fragen alle
    /// dieselbe Funktion.
    /// </summary>
    public static OssLoeschPruefung PruefeTransaktion(OssTransaction transaktion, DateTime heute)
    {
        // A null transaction is rejected before the date is chosen.
        ArgumentNullException.ThrowIfNull(transaktion);
        // The tax point wins and the transaction date is the fallback, so the period begins with
        // the year the tax arose in.
        var stichtag = transaktion.SteuerStichtag != default
            ? transaktion.SteuerStichtag
            : transaktion.TransaktionsDatum;

        // With neither date known the period cannot be computed, so deletion is refused rather
        // than allowed.
        if (stichtag == default)
            return new OssLoeschPruefung
            {
                Entscheidung = OssLoeschEntscheidung.GesperrtUnbekannteFrist,
                Grund = "Ohne steuerlichen Stichtag laesst sich die Aufbewahrungsfrist nicht " +
                        "bestimmen. Die Loeschung wird verweigert (Auftrag §35, §96).",
            };

        // Example: a tax point of 5 March 2020 gives an end of 31 December 2030.
        var ende = BerechneEnde(stichtag);
        // The last day is still protected, because the comparison is less-or-equal on dates only.
        if (heute.Date <= ende.Date)
            return new OssLoeschPruefung
            {
                Entscheidung = OssLoeschEntscheidung.GesperrtAufbewahrung,
                AufbewahrungBis = ende,
                Grund = $"OSS-Aufzeichnung, aufzubewahren bis {ende:dd.MM.yyyy} " +
                        $"({AufbewahrungsJahre} Jahre, Auftrag §35).",
            };

        // Eine Meldung, die noch nicht eingefroren ist, haelt die Aufzeichnung
        // fest: loescht man sie, stimmen ihre Summen nicht mehr.
        if (string.Equals(transaktion.Status, "InMeldung", StringComparison.OrdinalIgnoreCase))
            return new OssLoeschPruefung
            {
                Entscheidung = OssLoeschEntscheidung.GesperrtInMeldung,
                AufbewahrungBis = ende,
                Grund = "Der Eintrag ist einer noch offenen Meldung zugeordnet und wuerde " +
                        "deren Summen zerstoeren.",
            };

        // The status check comes after the period check, so an expired record still inside an open
        // return stays locked.
        return new OssLoeschPruefung
        {
            Entscheidung = OssLoeschEntscheidung.Erlaubt,
            AufbewahrungBis = ende,
            Grund = $"Aufbewahrungsfrist am {ende:dd.MM.yyyy} abgelaufen.",
        };
    }

    /// <summary>Dieselbe Pruefung fuer eine OSS-Meldung.</summary>
    public static OssLoeschPruefung PruefeMeldung(OssReturn meldung, DateTime heute)
    {
        // A null return is rejected before its year is read.
        ArgumentNullException.ThrowIfNull(meldung);
        // Year zero or below is the unset value, so the period is treated as unknown and locked.
        if (meldung.Jahr <= 0)
            return new OssLoeschPruefung
            {
                Entscheidung = OssLoeschEntscheidung.GesperrtUnbekannteFrist,
                Grund = "Ohne Besteuerungszeitraum laesst sich die Aufbewahrungsfrist nicht " +
                        "bestimmen. Die Loeschung wird verweigert (Auftrag §35, §96).",
            };

        // This is the same end date as BerechneEnde, taken from the reporting year, e.g. 2021
        // gives 31 December 2031.
        var ende = new DateTime(meldung.Jahr + AufbewahrungsJahre, 12, 31);
        // The period check comes first, so a frozen return is also reported with its retention
        // date while still inside it.
        if (heute.Date <= ende.Date)
            return new OssLoeschPruefung
            {
                Entscheidung = OssLoeschEntscheidung.GesperrtAufbewahrung,
                AufbewahrungBis = ende,
                Grund = $"OSS-Meldung {meldung.Jahr}/Q{meldung.Quartal}, aufzubewahren bis " +
                        $"{ende:dd.MM.yyyy} (Auftrag §35).",
            };

        // A frozen return stays undeletable for good, even after its period has ended.
        if (meldung.IstEingefroren)
            return new OssLoeschPruefung
            {
                Entscheidung = OssLoeschEntscheidung.GesperrtUebermittelt,
                AufbewahrungBis = ende,
                Grund = "Die Meldung wurde uebermittelt und ist eingefroren (Auftrag §41). " +
                        "Eine Korrektur erfolgt ueber eine Berichtigung, nicht ueber eine Loeschung.",
            };

        return new OssLoeschPruefung
        {
            Entscheidung = OssLoeschEntscheidung.Erlaubt,
            AufbewahrungBis = ende,
            Grund = $"Aufbewahrungsfrist am {ende:dd.MM.yyyy} abgelaufen.",
        };
    }

    /// <summary>
    /// Die eine Stelle, die eine Loeschung verhindert. Jeder Aufrufer, der
    /// loeschen <i>will</i>, nutzt sie -- sonst ist die Pruefung wirkungslos.
    /// </summary>
    public static void EnsureLoeschbar(OssLoeschPruefung pruefung)
    {
        // A null result is rejected rather than treated as a permission.
        ArgumentNullException.ThrowIfNull(pruefung);
        // Only Erlaubt passes; the exception text carries the same reason the log entry records.
        if (pruefung.DarfLoeschen) return;
        throw new InvalidOperationException("Loeschung abgelehnt: " + pruefung.Grund);
    }

    /// <summary>
    /// Die Ablehnung als Eintrag. Das <i>stille</i> Verhindern ist verboten --
    /// die Verweigerung ist eine eigene, sichtbare Aktion im Protokoll.
    /// </summary>
    public static OssAuditEintrag ProtokolliereAblehnung(
        int firmaId, string entitaetsTyp, string entitaetsId,
        OssLoeschPruefung pruefung, DateTime zeitpunktUtc, string benutzer)
        => OssAuditProtokoll.Eintrag(
            firmaId, OssAuditAktion.LoeschungAbgelehnt, entitaetsTyp, entitaetsId,
            zeitpunktUtc, benutzer,
            feld: "OssLoeschEntscheidung",
            neuWert: pruefung?.Entscheidung.ToString(),
            begruendung: pruefung?.Grund);
}
