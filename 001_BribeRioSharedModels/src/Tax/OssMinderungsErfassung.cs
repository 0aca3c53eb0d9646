/*
 * Turns the signed blocks of a reducing document into new OSS correction transactions, each tied
 * to the original entry that has the same PositionNr, by way of OssKorrekturRegel.Erstelle.
 * Erfasse stops early when OSS is off, when no positions exist, or when no original entry exists.
 * Otherwise each block is handled separately: zero blocks and blocks already recorded are skipped,
 * and blocks without a matching rate, or reductions beyond what remains of the original, become
 * findings. A failing block never stops the others. The result gathers the new transactions, the
 * keys of existing ones and all findings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Wandelt mindernde Belegpositionen (Gutschriften, Rechnungskorrekturen) in OSS-
/// Korrekturumsaetze zu den urspruenglichen Umsaetzen desselben Steuersatzes um.
/// Die Originaldaten bleiben unveraendert im Verzeichnis stehen.
/// </summary>
public static class OssMinderungsErfassung
{
    public const string CodeOhneUrsprung = "OSS_CORRECTION_WITHOUT_ORIGIN";
    public const string CodeSatzPasstNicht = "OSS_CORRECTION_RATE_MISMATCH";
    public const string CodeUebersteigtUrsprung = "OSS_CORRECTION_EXCEEDS_ORIGIN";
    public const string CodeBisherUnbekannt = "OSS_CORRECTION_PRIOR_UNKNOWN";

    /// <param name="kursSuche">
    /// Kurs je Waehrung und Quartal; wird an die Korrekturregel weitergereicht.
    /// </param>
    /// <param name="bisherGemindert">
    /// Was je Ursprungsumsatz (Id) schon gemindert oder nachberechnet wurde -- netto und
    /// Steuer, als Summe. Liefert die Funktion null, ist die Summe unbekannt und die
    /// Minderung wird nicht erfasst. Fehlt die Funktion, wird nur gegen den
    /// urspruenglichen Umsatz geprueft.
    /// </param>
    public static OssErfassungsErgebnis Erfasse(
        IReadOnlyList<OssBelegDaten> positionen,
        IReadOnlyList<OssTransaction> ursprungsEintraege,
        bool? urspruenglichOss,
        DateTime stichtag,
        string grund,
        OssKonfigurationsStand stand,
        Func<string, string, int, OssTransaction> vorhanden,
        Func<string, OssQuartal, OssExchangeRate> kursSuche = null,
        Func<long, (decimal netto, decimal ust)?> bisherGemindert = null)
    {
        // With no configuration or OSS inactive, nothing else is checked and the result only says
        // OSS is off.
        if (stand == null || !stand.OssAktiv)
        {
            return new OssErfassungsErgebnis { OssAus = true };
        }

        // Null entries are removed first; an empty list gives an empty result.
        var positionen0 = (positionen ?? Array.Empty<OssBelegDaten>()).Where(p => p != null).ToList();
        if (positionen0.Count == 0)
        {
            return new OssErfassungsErgebnis();
        }

        // Originalrechnungen (nicht selbst Korrekturen) liefern den Ursprungssatz.
        var original = (ursprungsEintraege ?? Array.Empty<OssTransaction>())
            .Where(t => t != null && !string.Equals(t.TransaktionsArt, "Correction", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // The label uses the first position's document number for all findings.
        var bezeichnung = grund + " " + positionen0[0].BelegNummer;

        if (original.Count == 0)
        {
            // Ohne Original kein Ursprungszeitraum und kein Mitgliedstaat.
            // Nicht still verwerfen: sonst fehlt die Minderung unbemerkt im OSS.
            if (urspruenglichOss == false)
            {
                return new OssErfassungsErgebnis { NichtOssRelevant = positionen0.Count };
            }

            return Befund(OssPruefSchwere.Fehler, CodeOhneUrsprung,
                bezeichnung + ": Zur Originalrechnung steht kein OSS-Umsatz im Verzeichnis. "
                + "Ohne Ursprungszeitraum und Mitgliedstaat wird keine Minderung erzeugt -- "
                + "bitte pruefen, ob das Original erfasst ist (Liste \"Koennte im Verzeichnis fehlen\").");
        }

        // The registration is resolved once from the key date and used for every block.
        var registration = OssBelegErfassung.WirksameRegistrierung(stand, stichtag);
        var neu = new List<OssTransaction>();
        var bereitsErfasst = new List<string>();
        var befunde = new List<OssPruefBefund>();

        foreach (var pos in positionen0)
        {
            if (pos.Netto == 0m && pos.Ust == 0m)
            {
                continue;
            }

            // Without a lookup there is no duplicate check. A hit records the existing key and
            // creates nothing new.
            var altesExistiert = vorhanden?.Invoke(pos.BelegTyp, pos.BelegNummer, pos.PositionNr);
            if (altesExistiert != null)
            {
                bereitsErfasst.Add(altesExistiert.FachlicherSchluessel);
                continue;
            }

            // Treffer derselben Position
            var treffer = original.FirstOrDefault(t => t.PositionNr == pos.PositionNr);
            if (treffer == null)
            {
                // Der neue Satz taucht im Original nicht auf -- hier darf nicht
                // willkuerlich ein Ursprungszeitraum gewaehlt werden.
                befunde.Add(Fehler(CodeSatzPasstNicht,
                    $"{bezeichnung}: Den Steuersatz {pos.PositionNr / 100m:0.##} % gibt es im Original nicht "
                    + $"(dort: {string.Join(", ", original.Select(u => $"{u.VatSatz:0.##} %").Distinct())}). "
                    + "Welcher Satz gilt, wird nicht geraten -- die Minderung wurde nicht erfasst."));
                continue;
            }

            var netto = pos.Netto;
            var ust = pos.Ust;
            var brutto = pos.Brutto;

            // Only reductions are limited: a negative net, or a zero net with negative tax.
            // Positive blocks pass unchecked.
            if (netto < 0m || (netto == 0m && ust < 0m))
            {
                // Gemindert werden darf hoechstens, was vom urspruenglichen Umsatz
                // nach den bisherigen Minderungen und Nachberechnungen noch uebrig ist.
                (decimal netto, decimal ust) d = (0m, 0m);
                if (bisherGemindert != null)
                {
                    var bisher = bisherGemindert(treffer.Id);
                    if (!bisher.HasValue)
                    {
                        befunde.Add(Fehler(CodeBisherUnbekannt,
                            $"{bezeichnung}: Ob fruehere Gutschriften, Stornos oder Korrekturen den urspruenglichen "
                            + $"Umsatz ({treffer.BelegTyp} {treffer.BelegNummer}, {treffer.VatSatz:0.##} %) schon "
                            + "gemindert haben, ist nicht feststellbar. Ohne diese Summe ist nicht pruefbar, ob noch etwas zu mindern ist -- die Minderung wurde nicht erfasst."));
                        continue;
                    }

                    d = bisher.Value;
                }

                // Example: original net 100 with prior -30 leaves 70. A reduction of 70.01 still
                // passes because of the one-cent tolerance below, while 70.02 is rejected.
                var restNetto = Rest(treffer.OriginalNetto, d.netto);
                var restUst = Rest(treffer.OriginalUst, d.ust);
                if (Math.Abs(netto) > restNetto + 0.01m || Math.Abs(ust) > restUst + 0.01m)
                {
                    befunde.Add(Fehler(CodeUebersteigtUrsprung,
                        bisherGemindert == null
                            ? $"{bezeichnung}: Die Minderung ({Math.Abs(netto):0.00} netto, {Math.Abs(ust):0.00} Steuer) "
                              + $"uebersteigt den urspruenglichen Umsatz ({treffer.OriginalNetto:0.00} netto, {treffer.OriginalUst:0.00} Steuer). "
                              + "Sie wurde nicht erfasst."
                            : $"{bezeichnung}: Die Minderung ({Math.Abs(netto):0.00} netto, {Math.Abs(ust):0.00} Steuer) "
                              + $"uebersteigt, was vom urspruenglichen Umsatz ({treffer.OriginalNetto:0.00} netto, {treffer.OriginalUst:0.00} Steuer) "
                              + $"nach den bereits erfassten Minderungen und Nachberechnungen ({d.netto:0.00} netto, {d.ust:0.00} Steuer) "
                              + $"noch uebrig ist ({restNetto:0.00} netto, {restUst:0.00} Steuer). Sie wurde nicht erfasst."));
                    continue;
                }
            }

            // The description falls back to "grund number zu type number" when the block has none.
            var bevormundet = new OssBelegDaten
            {
                FirmaId = pos.FirmaId,
                BelegTyp = pos.BelegTyp,
                BelegNummer = pos.BelegNummer,
                PositionNr = pos.PositionNr,
                DokumentId = pos.DokumentId,
                Quelle = pos.Quelle,
                QuelleId = pos.QuelleId,
                Belegdatum = pos.Belegdatum,
                Beschreibung = pos.Beschreibung ?? (grund + " " + pos.BelegNummer + " zu " + treffer.BelegTyp + " " + treffer.BelegNummer),
                Menge = pos.Menge,
                Waehrung = pos.Waehrung,
                Netto = netto,
                Ust = ust,
                Brutto = brutto,
                RechnungVorhanden = pos.RechnungVorhanden,
                ErstelltVon = pos.ErstelltVon
            };

            // A null Korrektur means the rule refused. Its own code is used, or a generic code
            // when that is blank.
            var erg = OssKorrekturRegel.Erstelle(bevormundet, treffer, stichtag, registration, grund, kursSuche);
            if (erg.Korrektur == null)
            {
                befunde.Add(Fehler(string.IsNullOrWhiteSpace(erg.Code) ? "OSS_CORRECTION_NOT_CREATED" : erg.Code,
                    bezeichnung + ": " + erg.Grund));
                continue;
            }

            var korrektur = erg.Korrektur;
            // Faellt die Korrektur in das Quartal des Ursprungs, uebernimmt sie
            // dessen Transaktionsart.
            if (korrektur.OssJahr == treffer.OssJahr && korrektur.OssQuartal == treffer.OssQuartal)
            {
                korrektur.TransaktionsArt = treffer.TransaktionsArt;
            }

            neu.Add(korrektur);
        }

        return new OssErfassungsErgebnis { Neu = neu, BereitsErfasst = bereitsErfasst, Befunde = befunde };
    }

    /// <summary>
    /// Flips the sign for a negative original so the remainder is a positive magnitude: original
    /// -100 with prior +30 gives 70. A prior sum beyond the original gives 0, not a negative
    /// remainder.
    /// </summary>
    private static decimal Rest(decimal original, decimal bisher)
    {
        var vorzeichen = original < 0m ? -1m : 1m;
        return Math.Max(0m, vorzeichen * (original + bisher));
    }

    private static OssPruefBefund Fehler(string code, string meldung) => new()
    {
        Schwere = OssPruefSchwere.Fehler,
        Code = code,
        Meldung = meldung
    };

    /// <summary>
    /// Builds a result holding only one finding, with no new or already-recorded entries.
    /// </summary>
    private static OssErfassungsErgebnis Befund(OssPruefSchwere schwere, string code, string meldung) => new()
    {
        Befunde = new[] { new OssPruefBefund { Schwere = schwere, Code = code, Meldung = meldung } }
    };
}
