/*
 * Turns one credit note or invoice correction into an OssMinderungsAbbildung without touching the
 * database. The result is one of three things: signed per-rate blocks with a key date, a no-effect
 * marker, or a single finding explaining why nothing was recorded. Aus runs fixed gates in order:
 * null or non-reducing type, cancelled, credit note still in draft, missing date, tax-neutral
 * correction direction, a statistics sign of zero. Only then does it take amounts, either from the
 * stored tax breakdown or, for an invoice correction without one, from the document totals when
 * all priced positions share one rate. Every result returned after the type check carries the
 * reference invoice id and number from Bezug.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Statistik;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Der rein ableitende Teil des OSS-Verzeichnisses für Gutschriften und
/// Rechnungskorrekturen.
///
/// Er erfasst nichts in der Datenbank. Aus dem Beleg werden die mindernden
/// Bloecke je Steuersatz gebildet; der Satz ist das, was am Beleg steht.
/// </summary>
public static class OssMinderungsBeleg
{
    /// <summary>
    /// Codes placed in OssPruefBefund.Code of the findings built below. CodeOhneBetraege is used
    /// both when no priced positions exist and when a non-correction document has no stored
    /// breakdown.
    /// </summary>
    public const string CodeEntwurf = "OSS_CORRECTION_DRAFT";
    public const string CodeOhneBetraege = "OSS_CORRECTION_NO_AMOUNTS";
    public const string CodeMehrereSaetze = "OSS_CORRECTION_MULTIPLE_RATES";
    public const string CodeSatzwechsel = "OSS_CORRECTION_TREATMENT_CHANGED";
    public const string CodeOhneDatum = "OSS_CORRECTION_NO_DATE";

    /// <summary>
    /// Compared trimmed and case-insensitively in IstUnwirksamerEntwurf.
    /// </summary>
    private const string Entwurf = "Entwurf";

    public static OssMinderungsAbbildung Aus(Dokument beleg)
    {
        // A null document and a non-reducing document type both give an empty mapping with no
        // reference, blocks or findings.
        if (beleg == null)
        {
            return new OssMinderungsAbbildung();
        }

        // A null type becomes an empty string, so the IstMindernd check and the later type
        // comparisons never see null.
        var belegart = (beleg.DokumentTyp ?? string.Empty).Trim();
        if (!OssBelegPositionen.IstMindernd(belegart))
        {
            return new OssMinderungsAbbildung();
        }

        // The number is formatted invariantly, so the label and BelegNummer do not depend on the
        // current culture.
        var belegnummer = beleg.Nr.ToString(CultureInfo.InvariantCulture);
        var bezeichnung = belegart + " " + belegnummer;
        // Resolved before any early return so that every later result, including the no-effect
        // ones, carries the reference.
        var (bezugId, bezugNr) = Bezug(beleg);

        // Stornierter Beleg: nichts wirksam geworden, nichts zu mindern
        if (beleg.Storniert)
        {
            return new OssMinderungsAbbildung { OhneWirkung = true, BezugDokumentId = bezugId, BezugNr = bezugNr };
        }

        // Eine Gutschrift im Entwurf mindert nicht. Sie wird erst erfasst, wenn sie
        // ausgestellt ist.
        if (IstUnwirksamerEntwurf(belegart, beleg.DokumentStatus))
        {
            return new OssMinderungsAbbildung
            {
                Befunde = new[]
                {
                    Hinweis(CodeEntwurf, $"{bezeichnung} ist noch ein Entwurf. Sie mindert den OSS-Umsatz erst, wenn sie ausgestellt ist -- dann wird sie erfasst.")
                },
                BezugDokumentId = bezugId,
                BezugNr = bezugNr
            };
        }

        // Ohne Belegdatum ist der Zeitraum der Minderung nicht bestimmbar.
        if (beleg.Datum.Date <= DateTime.MinValue.Date)
        {
            return new OssMinderungsAbbildung
            {
                Befunde = new[]
                {
                    new OssPruefBefund
                    {
                        Schwere = OssPruefSchwere.Fehler,
                        Code = CodeOhneDatum,
                        Meldung = $"{bezeichnung} hat kein Belegdatum. Ohne Datum ist der Zeitraum der Minderung nicht bestimmbar -- sie wurde nicht erfasst."
                    }
                },
                BezugDokumentId = bezugId,
                BezugNr = bezugNr
            };
        }

        // Berichtigt der Beleg die steuerliche Behandlung, wird er nicht automatisch erfasst.
        KorrekturRichtung? richtung = beleg.KorrekturRichtungCode is { } code
            ? (KorrekturRichtung)code
            : beleg.CorrectionMetadata?.KorrekturRichtung;
        // KorrekturRichtungCode takes precedence over the metadata when it is set. If neither is
        // set, richtung is null and the document continues.
        if (richtung == KorrekturRichtung.SteuerNeutral)
        {
            return new OssMinderungsAbbildung
            {
                Befunde = new[]
                {
                    new OssPruefBefund
                    {
                        Schwere = OssPruefSchwere.Warnung,
                        Code = CodeSatzwechsel,
                        Meldung = $"{bezeichnung} berichtigt die steuerliche Behandlung. Das wird nicht automatisch im OSS-Verzeichnis erfasst -- bitte die Folgen fuer die OSS-Meldung pruefen."
                    }
                },
                BezugDokumentId = bezugId,
                BezugNr = bezugNr
            };
        }

        // Vorzeichen 0: der Beleg wirkt nicht auf den Umsatz
        var vorzeichen = StatistikRegeln.StatistikVorzeichenFuerBeleg(beleg, StatistikRegeln.Klassifiziere(belegart));

        if (vorzeichen == 0)
        {
            return new OssMinderungsAbbildung { OhneWirkung = true, BezugDokumentId = bezugId, BezugNr = bezugNr };
        }

        var snapshot = beleg.CalculationSnapshot;
        IReadOnlyList<OssBelegDaten> quelle;

        var breakdown = snapshot?.TaxBreakdown;
        // A null snapshot or an empty breakdown falls through to the type-specific branches below.
        if (breakdown != null && breakdown.Count > 0)
        {
            // Jede Belegrechnung steht je Steuersatz in der gespeicherten Aufgliederung.
            var erg = OssBelegPositionen.AusMinderung(
                beleg.FirmaID, belegart, belegnummer, beleg.Datum, beleg.ID, snapshot, "EUR", beleg.AngelegtVon);

            // Any finding from AusMinderung aborts the whole document, even if some rates could
            // have been mapped.
            if (erg.Befunde.Count > 0)
            {
                return new OssMinderungsAbbildung
                {
                    Befunde = erg.Befunde,
                    BezugDokumentId = bezugId,
                    BezugNr = bezugNr
                };
            }

            quelle = erg.Positionen;
        }
        else if (string.Equals(belegart, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase))
        {
            // Ohne gespeicherte Aufgliederung werden die Betraege des Belegs nur
            // uebernommen, wenn alle Positionen denselben Steuersatz tragen.
            var saetze = (beleg.Positionen ?? new List<DokumentPositionSnapshot>())
                .Where(p => p != null && p.Anzahl != 0m && (p.EinzelpreisNetto != 0m || p.EinzelpreisBrutto != 0m))
                .Select(p => Math.Round(p.UmsatzsteuerProzent, 2))
                .Distinct()
                .OrderBy(s => s)
                .ToList();

            if (saetze.Count > 1)
            {
                return new OssMinderungsAbbildung
                {
                    Befunde = new[]
                    {
                        new OssPruefBefund
                        {
                            Schwere = OssPruefSchwere.Fehler,
                            Code = CodeMehrereSaetze,
                            Meldung = $"{bezeichnung} fuehrt mehrere Steuersaetze ({string.Join(", ", saetze.Select(s => $"{s:0.##} %"))}) "
                                      + "und traegt keine Belegrechnung je Satz. Die Betraege werden nicht aufgeteilt -- die Minderung wurde nicht erfasst."
                        }
                    },
                    BezugDokumentId = bezugId,
                    BezugNr = bezugNr
                };
            }

            if (saetze.Count == 0)
            {
                return new OssMinderungsAbbildung
                {
                    Befunde = new[]
                    {
                        new OssPruefBefund
                        {
                            Schwere = OssPruefSchwere.Fehler,
                            Code = CodeOhneBetraege,
                            Meldung = $"{bezeichnung} traegt keine Positionen mit Steuersatz. Ohne sie ist nicht feststellbar, welchen Umsatz sie mindert -- sie wurde nicht erfasst."
                        }
                    },
                    BezugDokumentId = bezugId,
                    BezugNr = bezugNr
                };
            }

            // One block covers the whole document at its single rate. PositionNr is the rate key,
            // which OssMinderungsErfassung later matches against the original's PositionNr. Net,
            // tax and gross come from the document totals, rounded to cents.
            quelle = new[]
            {
                new OssBelegDaten
                {
                    FirmaId = beleg.FirmaID,
                    BelegTyp = belegart,
                    BelegNummer = belegnummer,
                    PositionNr = OssBelegPositionen.SatzSchluessel(saetze[0]),
                    DokumentId = beleg.ID,
                    Quelle = "Dokument",
                    QuelleId = beleg.ID.ToString(CultureInfo.InvariantCulture),
                    Belegdatum = beleg.Datum,
                    Beschreibung = $"{bezeichnung}, Steuersatz {saetze[0]:0.##} %",
                    Menge = 1m,
                    Waehrung = "EUR",
                    Netto = Runde(beleg.Netto),
                    Ust = Runde(beleg.Ust),
                    Brutto = Runde(beleg.Brutto),
                    ErstelltVon = beleg.AngelegtVon
                }
            };
        }
        else
        {
            // Without a stored breakdown, every type other than Rechnungskorrektur ends here,
            // Gutschrift included.
            return new OssMinderungsAbbildung
            {
                Befunde = new[]
                {
                    new OssPruefBefund
                    {
                        Schwere = OssPruefSchwere.Fehler,
                        Code = CodeOhneBetraege,
                        Meldung = $"{bezeichnung} traegt keine gespeicherte Belegrechnung. Ohne sie gibt es keine Betraege -- die Minderung wurde nicht erfasst."
                    }
                },
                BezugDokumentId = bezugId,
                BezugNr = bezugNr
            };
        }

        // Blocks whose net and tax are both zero are dropped even if Brutto is non-zero.
        var positionen = quelle
            .Where(p => p != null && (p.Netto != 0m || p.Ust != 0m))
            .Select(p => MitVorzeichen(p, vorzeichen))
            .ToList();

        if (positionen.Count == 0)
        {
            // If nothing is left after filtering, the document counts as having no effect rather
            // than producing a finding.
            return new OssMinderungsAbbildung { OhneWirkung = true, BezugDokumentId = bezugId, BezugNr = bezugNr };
        }

        // The document date becomes the key date used to place the reduction in time.
        return new OssMinderungsAbbildung { Bloecke = positionen, Stichtag = beleg.Datum, BezugDokumentId = bezugId, BezugNr = bezugNr };
    }

    /// <summary>
    /// Die Rechnung, auf die sich die Minderung bezieht: ReferenzDokumentID, sonst
    /// BezugRechnungId aus den Korrekturdaten; die Nummer aus BezugRechnungNr.
    /// </summary>
    public static (int? BezugId, int? BezugNr) Bezug(Dokument beleg)
    {
        if (beleg == null)
        {
            return (null, null);
        }

        // Zero or negative ids count as absent. The metadata id is used only when
        // ReferenzDokumentID is not positive.
        var bezugId = beleg.ReferenzDokumentID is > 0 ? beleg.ReferenzDokumentID : beleg.CorrectionMetadata?.BezugRechnungId is > 0 ? beleg.CorrectionMetadata.BezugRechnungId : null;
        // The number must parse as a positive integer after trimming; "A-17" or "0" gives null.
        int? bezugNr = int.TryParse(beleg.CorrectionMetadata?.BezugRechnungNr?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : null;
        return (bezugId, bezugNr);
    }

    /// <summary>
    /// true, wenn eine Gutschrift vom Entwurf in einen wirksamen Status wechselt.
    /// </summary>
    public static bool WirdWirksam(string belegart, string statusVorher, string statusNachher)
        => IstUnwirksamerEntwurf(belegart, statusVorher) && !IstUnwirksamerEntwurf(belegart, statusNachher);

    /// <summary>
    /// Only a Gutschrift in status Entwurf counts; a Rechnungskorrektur in draft passes this gate.
    /// </summary>
    public static bool IstUnwirksamerEntwurf(string belegart, string status)
        => string.Equals((belegart ?? string.Empty).Trim(), "Gutschrift", StringComparison.OrdinalIgnoreCase)
           && string.Equals((status ?? string.Empty).Trim(), Entwurf, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Copies every field and multiplies only the three amounts by the sign.
    /// </summary>
    private static OssBelegDaten MitVorzeichen(OssBelegDaten p, int vorzeichen) => new()
    {
        FirmaId = p.FirmaId,
        BelegTyp = p.BelegTyp,
        BelegNummer = p.BelegNummer,
        PositionNr = p.PositionNr,
        DokumentId = p.DokumentId,
        Quelle = p.Quelle,
        QuelleId = p.QuelleId,
        Belegdatum = p.Belegdatum,
        Beschreibung = p.Beschreibung,
        Menge = p.Menge,
        Waehrung = p.Waehrung,
        Netto = vorzeichen * p.Netto,
        Ust = vorzeichen * p.Ust,
        Brutto = vorzeichen * p.Brutto,
        RechnungVorhanden = p.RechnungVorhanden,
        ZahlungDatum = p.ZahlungDatum,
        ZahlungBetrag = p.ZahlungBetrag,
        ErstelltVon = p.ErstelltVon
    };

    /// <summary>
    /// Rounds to cents with halves away from zero, so 12.345 becomes 12.35 and -12.345 becomes
    /// -12.35.
    /// </summary>
    private static decimal Runde(decimal wert) => Math.Round(wert, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Used only for the draft case, which is the one non-error, non-warning finding here.
    /// </summary>
    private static OssPruefBefund Hinweis(string code, string meldung) => new()
    {
        Schwere = OssPruefSchwere.Hinweis,
        Code = code,
        Meldung = meldung
    };
}
