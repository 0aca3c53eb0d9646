using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax;

/// <summary>Das Ergebnis einer Belegerfassung.</summary>
public sealed class OssErfassungsErgebnis
{
    /// <summary><c>true</c>, wenn OSS nicht eingerichtet ist -- nichts entstanden.</summary>
    public bool OssAus { get; init; }

    /// <summary>Neu angelegte Ledger-Eintraege.</summary>
    public IReadOnlyList<OssTransaction> Neu { get; init; } = Array.Empty<OssTransaction>();

    /// <summary>Schluessel, die schon im Ledger standen -- nichts doppelt angelegt.</summary>
    public IReadOnlyList<string> BereitsErfasst { get; init; } = Array.Empty<string>();

    /// <summary>Fehler und Pruefhinweise zu nicht erfassten oder zu pruefenden Positionen.</summary>
    public IReadOnlyList<OssPruefBefund> Befunde { get; init; } = Array.Empty<OssPruefBefund>();

    /// <summary>Positionen ohne OSS-Bezug -- gezaehlt, nicht als Fehler gewertet.</summary>
    public int NichtOssRelevant { get; init; }

    /// <summary>Minderungen, die zurückgestellt wurden, bis ihre Anzahlung erfasst ist.</summary>
    public int Zurueckgestellt { get; init; }

    /// <summary>
    /// Both errors and review warnings count here, so a true value does not mean anything failed.
    /// </summary>
    public bool HatBefunde => Befunde.Count > 0;

    /// <summary>Eine Zeile fuer die Anzeige nach der Erfassung.</summary>
    public string Bilanz => OssAus
        ? "OSS ist fuer diesen Mandanten nicht eingerichtet."
        : $"{Neu.Count} neu, {BereitsErfasst.Count} bereits erfasst, " +
          $"{NichtOssRelevant} nicht OSS-relevant, {Befunde.Count} Befunde.";
}

/// <summary>
/// Erfasst einen bestaetigten Beleg.
///
/// Warum an einer Stelle und reine Funktion: der Hook muss in jede der fuenf
/// <c>ProcessXxx</c>-Routinen, ohne dort eine Zeile OSS-Logik zu haben. Die
/// Schleife, der Duplikat-Schutz und die Befund-Sammlung leben deshalb hier --
/// jede Routine ruft nur auf.
///
/// Optional: ist OSS nicht eingerichtet, kommt ein leeres
/// Ergebnis zurueck und der Beleg wird unveraendert bestaetigt.
///
/// Kein direktes Breakdown &rarr; Ledger und kein erneuter Satzabgleich hier:
/// <see cref="OssLedgerBuilder"/> ordnet ein, <see cref="OssSatzpruefung"/>
/// prueft den Satz beim Export. Doppelt ist beides nicht.
/// </summary>
public static class OssBelegErfassung
{
    /// <summary>
    /// Erfasst alle positionsweisen Zeilen eines Beleges.
    /// </summary>
    /// <param name="positionen">Die archivierten positionsweisen Zeilen (Haupt und Versand).</param>
    /// <param name="snapshot">Die erzwungene Steuerentscheidung des Beleges &mdash; Pflicht.</param>
    /// <param name="stand">
    /// Die Mandantenkonfiguration. <c>OssAktiv == false</c> ist der Optionalitaets-Pfad.
    /// </param>
    /// <param name="vorhanden">
    /// Liefert die bestehende Zeile oder <c>null</c> &mdash; Schutz gegen ein zweites Mal Erfassen.
    /// </param>
    /// <param name="kursSuche">
    /// Liefert den amtlichen Kurs einer Fremdwaehrung fuer den Meldezeitraum,
    /// oder <c>null</c> &rarr; die Zeile ist nicht meldefaehig.
    /// </param>
    public static OssErfassungsErgebnis Erfasse(
        IReadOnlyList<OssBelegDaten> positionen,
        DocumentTaxSnapshot snapshot,
        OssKonfigurationsStand stand,
        Func<string, string, int, OssTransaction?> vorhanden,
        Func<string, OssQuartal, OssExchangeRate?>? kursSuche = null)
    {
        // Optionalitaet in Reinform: ohne Flag keine einzige
        // Abfrage gegen das Ledger.
        if (stand == null || !stand.OssAktiv)
            return new OssErfassungsErgebnis { OssAus = true };

        // Null input and null elements are dropped, so a list of nulls counts as an empty receipt
        // and gives no finding.
        var liste = (positionen ?? Array.Empty<OssBelegDaten>()).Where(p => p != null).ToList();
        // An empty receipt returns an empty result without the OssAus flag, so callers can tell it
        // apart from OSS being switched off.
        if (liste.Count == 0) return new OssErfassungsErgebnis();

        // The snapshot check comes after the empty check, so liste[0] always exists for the
        // message.
        if (snapshot == null)
            return new OssErfassungsErgebnis
            {
                Befunde = new[]
                {
                    new OssPruefBefund
                    {
                        // Without a snapshot the whole receipt is refused with one error finding,
                        // and no line is created.
                        Schwere = OssPruefSchwere.Fehler,
                        Code = "OSS_LEDGER_NO_SNAPSHOT",
                        Meldung = $"{liste[0].BelegNummer}: Der Beleg traegt keine Steuerentscheidung. " +
                                  "Ohne sie ist nicht feststellbar, ob er in die OSS-Meldung gehoert.",
                    },
                },
            };

        // Per-line results are collected and returned together, so one failing line does not stop
        // the others.
        var neu = new List<OssTransaction>();
        var bereit = new List<string>();
        var befunde = new List<OssPruefBefund>();
        var nichtOss = 0;
        // The registration is chosen once per receipt, from the snapshot's tax point, and used for
        // every line.
        var registrierung = WirksameRegistrierung(stand, snapshot.TaxPointDate);

        foreach (var beleg in liste)
        {
            // With a null lookup, every line is treated as new.
            var bestehend = vorhanden?.Invoke(beleg.BelegTyp, beleg.BelegNummer, beleg.PositionNr);
            if (bestehend != null)
            {
                // The key is taken from the stored row, so a second capture reports what already
                // exists instead of creating a duplicate.
                bereit.Add(bestehend.FachlicherSchluessel);
                continue;
            }

            var ergebnis = OssLedgerBuilder.Erstelle(
                beleg, snapshot, registrierung, kursSuche, stand.Niederlassungen);

            // Lines with no OSS link are only counted and produce no finding.
            if (ergebnis.NichtOssRelevant)
            {
                nichtOss++;
                continue;
            }
            if (ergebnis.Transaktion == null)
            {
                // Nicht stillschweigend wegwerfen: der Beleg war OSS-relevant,
                // konnte aber nicht zugeordnet werden -- das ist ein Fehler-Befund.
                befunde.Add(new OssPruefBefund
                {
                    Schwere = OssPruefSchwere.Fehler,
                    Code = string.IsNullOrWhiteSpace(ergebnis.Code) ? "OSS_LEDGER_NOT_CREATED" : ergebnis.Code,
                    Meldung = $"{beleg.BelegNummer} Position {beleg.PositionNr}: {ergebnis.Grund}",
                });
                continue;
            }

            // A line that needs review is still recorded, and gets a warning next to it rather
            // than an error.
            neu.Add(ergebnis.Transaktion);
            if (ergebnis.RequiresReview)
                befunde.Add(new OssPruefBefund
                {
                    Schwere = OssPruefSchwere.Warnung,
                    Code = ergebnis.Code,
                    Meldung = $"{beleg.BelegNummer} Position {beleg.PositionNr}: {ergebnis.Grund}",
                    Verbrauchsland = ergebnis.Transaktion.Verbrauchsland,
                });
        }

        return new OssErfassungsErgebnis
        {
            Neu = neu,
            BereitsErfasst = bereit,
            NichtOssRelevant = nichtOss,
            Befunde = befunde,
        };
    }

    /// <summary>
    /// Die Registrierung, die fuer den Steuerzeitpunkt des Beleges gilt: die
    /// juengste an diesem Tag wirksame, sonst die erste der Liste.
    /// </summary>
    internal static OssRegistration? WirksameRegistrierung(
        OssKonfigurationsStand stand, DateTime? stichtag)
    {
        // Without a tax point the current date is used, which makes the result depend on the day
        // of the call.
        var tag = stichtag ?? DateTime.Today;
        // The newest registration in force on that day is preferred; otherwise the first in the
        // list is used, even if it is not in force then.
        return stand.Registrierungen
            .Where(r => r != null && r.WirksamAm(tag).IstWirksam)
            .OrderByDescending(r => r.EffectiveFrom)
            .FirstOrDefault()
            ?? stand.Registrierungen.FirstOrDefault();
    }

    /// <summary>
    /// Fremdwaehrungen einer Rechnung &mdash; die Vorpruefung fragt sie <i>vor</i>
    /// der Erfassung ab: steht kein Kurs bereit, soll die
    /// Bestaetigung des Beleges gar nicht erst anlaufen.
    /// </summary>
    public static IReadOnlyList<string> BenoetigteWaehrungen(
        IReadOnlyList<OssBelegDaten> positionen)
    {
        // A missing currency counts as EUR; only three-letter codes other than EUR are returned,
        // in upper case and each once.
        return (positionen ?? Array.Empty<OssBelegDaten>())
            .Where(p => p != null)
            .Select(p => (p.Waehrung ?? "EUR").Trim().ToUpperInvariant())
            .Where(w => w.Length == 3 && !string.Equals(w, "EUR", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }
}
