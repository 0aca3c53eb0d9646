/*
 * Compares an analysed file import session with BribeRio product and stock data, and writes only
 * to the session's price deviation and stock warning lists. PruefeAsync rebuilds both lists and
 * loads available stock per product when allowed. It then pairs each match with its source row and
 * gets price, VAT and name from ProduktDatenAsync, which tries the match itself, then its
 * candidates, then a product search.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki.Import;

/// <summary>
/// Prüft eine analysierte Datei-Import-Sitzung: Preis-Differenzen (Datei vs. BribeRio),
/// Lager-Verfügbarkeit (nur Prüfung, keine Lagerbewegung). Schreibt ausschließlich auf der Sitzung.
/// </summary>
public sealed class AiImportPruefung
{
    private readonly IAnalyseKiDaten _daten;

    public AiImportPruefung(IAnalyseKiDaten daten)
    {
        _daten = daten ?? throw new ArgumentNullException(nameof(daten));
    }

    public async Task PruefeAsync(AiDateiImportSitzung sitzung, CancellationToken ct)
    {
        // Clearing first keeps repeated checks of the same session from piling up duplicate
        // entries.
        sitzung.PreisAbweichungen.Clear();
        sitzung.LagerWarnungen.Clear();

        // Stays empty when stock may not be read or loading fails, so that no stock warnings
        // appear.
        var lager = new Dictionary<int, int>();
        try
        {
            if (_daten.Rechte.Lager)
            {
                var bestaende = await _daten.LagerbestaendeAsync(ct);
                // Several stock entries of one product are summed into one available quantity.
                lager = bestaende.Where(l => l.ProduktId > 0)
                    .GroupBy(l => l.ProduktId)
                    .ToDictionary(g => g.Key, g => g.Sum(l => l.Verfuegbar));
            }
        }
        catch { /* Lager nicht lesbar → nur Preisprüfung */ }

        foreach (var zuordnung in sitzung.Zuordnungen)
        {
            ct.ThrowIfCancellationRequested();
            var zeile = sitzung.Zeilen.FirstOrDefault(z => z.QuellZeilenNr == zuordnung.QuellZeilenNr);
            if (zeile is null) continue;

            // Effektiver BribeRio-Bezug (vom Benutzer bestätigt, sonst Vielleicht-Treffer).
            var pid = zuordnung.BenutzerProduktId ?? zuordnung.ProduktId;
            // Free positions chosen by the user and matches without a positive product id are not
            // checked.
            if (pid is not > 0 || zuordnung.BenutzerFreiePosition) continue;

            // BribeRio-Netto-Preis
            (decimal? netto, decimal ust, string bezeichnung) = await ProduktDatenAsync(zuordnung, pid.Value, ct);

            // Preis-Differenz: aus Datei-Netto oder Brutto/(1+USt)
            decimal? datNetto = zeile.PreisNetto;
            if (datNetto is null && zeile.PreisBrutto is decimal brutto && ust >= 0)
            {
                // Example: gross 119.00 at 19 % VAT gives 119 / 1.19 = 100.0000 net.
                datNetto = Math.Round(brutto / (1 + ust / 100m), 4);
            }
            // Half a cent is tolerated: 10.00 against 10.004 passes, while 10.00 against 10.01 is
            // reported.
            if (datNetto is decimal d && netto is decimal o && Math.Abs(d - o) > 0.005m)
            {
                sitzung.PreisAbweichungen.Add(new AiPreisAbweichung
                {
                    QuellZeilenNr = zeile.QuellZeilenNr,
                    Bezeichnung = bezeichnung,
                    DateiPreisNetto = d,
                    BribeRioPreisNetto = o
                });
            }

            // Lager: nur Warenposition, keine Buchung
            if (!zuordnung.ProduktIstDienstleistung &&
                zeile.Menge is decimal menge && menge > 0 &&
                lager.TryGetValue(pid.Value, out var verfuegbar) && verfuegbar < menge)
            {
                // Example: 3 available against 5 requested gives a warning; products missing from
                // the stock map never do.
                sitzung.LagerWarnungen.Add(new AiLagerWarnung
                {
                    QuellZeilenNr = zeile.QuellZeilenNr,
                    Bezeichnung = bezeichnung,
                    Verfuegbar = verfuegbar,
                    Benoetigt = menge
                });
            }
        }
    }

    private async Task<(decimal? netto, decimal ust, string bezeichnung)> ProduktDatenAsync(
        AiProduktMatchErgebnis zuordnung, int produktId, CancellationToken ct)
    {
        // Match-Treffer aus der Analyse kennt Preis + USt.
        if (zuordnung.ProduktId == produktId && zuordnung.ProduktPreisNetto is not null)
        {
            // A missing VAT rate falls back to 19.
            return (zuordnung.ProduktPreisNetto, zuordnung.ProduktUstProzent ?? 19m,
                zuordnung.ProduktBezeichnung ?? "");
        }
        var kandidat = zuordnung.Kandidaten.FirstOrDefault(k => k.ProduktId == produktId);
        if (kandidat is not null)
        {
            return (kandidat.PreisNetto, kandidat.UstProzent, kandidat.Bezeichnung);
        }
        // Gewählt außerhalb der Kandidatenliste → einmaliger Lookup.
        try
        {
            // Searches by the id as text and keeps only the result with exactly that id.
            var gefunden = await _daten.ProdukteSuchenAsync(produktId.ToString(), 10, ct);
            var p = gefunden.FirstOrDefault(x => x.ProduktID == produktId);
            if (p is not null)
            {
                return (p.VerkaufspreisNetto, p.UmsatzsteuerProzent, p.Bezeichnung ?? "");
            }
        }
        catch { }
        // The null price makes the caller skip the price comparison for this row.
        return (null, 19m, "");
    }
}
