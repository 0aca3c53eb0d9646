/*
 * Builds a pre-filled annual VAT return from receipts by running the monthly pre-fill for all
 * twelve months and carrying over only totals that map clearly to annual fields. It also stores a
 * hashed JSON snapshot of the source. Erstellen drops duplicate receipt IDs with notes and caches
 * per-receipt lookups so the twelve monthly runs share them. It then copies monthly bases into
 * annual lines, moves asset usage values to their own lines, assigns some cross-border sales, and
 * recalculates the form. PruefeQuellstand later checks that snapshot's hash, structure and year,
 * and delegates per-month asset checks.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Tax.UStVa;

namespace BribeRio.SharedModels.Tax.UStJahr;

/// <summary>
/// Jahresformular sehr vorsichtig aus den steuerlich verwendeten Monatsformularen.
/// Nur eindeutige Jahressummen werden behauptet; Monatssteuerbeträge werden nicht als Jahressteuer übernommen.
/// </summary>
public static class UStJahrFormularVorbelegung
{
    public static UStJahrFormularStand Erstellen(IEnumerable<BelegModel> belege, int jahr,
        Func<BelegModel, DocumentTaxSnapshot?>? steuerSnapshot = null, bool istVersteuerung = false,
        Func<BelegModel, BribeRio.SharedModels.Calculation.InvoiceCalculationSnapshot?>? berechnungsSnapshot = null,
        Func<BelegModel, Dokument?>? dokumentKontext = null, bool? istKleinunternehmer = null,
        IEnumerable<BribeRio.SharedModels.Tax.Euer.UmsatzsteuerStatusZeitraum>? anlagenSteuerstatusHistorie = null)
    {
        ArgumentNullException.ThrowIfNull(belege);
        // Null receipts are dropped without a note; the empty annual form with its fields comes
        // from UStJahrFormular2026.Erstellen.
        var stand = UStJahrFormular2026.Erstellen(jahr); var alle = belege.Where(b => b is not null).ToList();
        // Only IDs above zero count as duplicates, so several unsaved receipts with ID 0 all pass
        // through. Example: IDs 5, 5, 7 give the set {5}.
        var doppelt = alle.Where(b => b.Id > 0).GroupBy(b => b.Id).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        foreach (var id in doppelt) stand.QuellHinweise.Add($"Beleg-ID {id} ist doppelt in der Quelle enthalten. Kein automatischer Ansatz; Original und Korrekturen prüfen.");
        foreach (var id in doppelt.Where(id => alle.Any(b => b.Id == id && !string.IsNullOrWhiteSpace(b.AnlageSteuerdatenJson))))
            stand.SperrendeQuellHinweise.Add($"Anlagenquelle {id} ist doppelt enthalten; Quellenbezug vor der Ausgabe klären.");
        // Every copy of a duplicated ID is removed, not just the extra ones, so neither version
        // enters any month.
        var quelle = alle.Where(b => !doppelt.Contains(b.Id)).ToList();
        // Each lookup is wrapped in Lazy, so a delegate runs at most once per receipt across all
        // twelve monthly runs; a null delegate is passed on as null, not as a wrapper.
        var steuer = Cache(quelle, steuerSnapshot);
        var rechnung = Cache(quelle, berechnungsSnapshot);
        var dokumente = Cache(quelle, dokumentKontext);
        // Months are always built with the monthly period, so the twelve results together cover
        // the whole year.
        var monate = Enumerable.Range(1, 12).Select(m => UStVa.UStVaFormularVorbelegung.Erstellen(quelle, jahr, m, period: UStVAZeitraum.Monatlich, steuerSnapshot: steuerSnapshot is null ? null : b => steuer[b].Value, istVersteuerung: istVersteuerung, berechnungsSnapshot: berechnungsSnapshot is null ? null : b => rechnung[b].Value, dokumentKontext: dokumentKontext is null ? null : b => dokumente[b].Value, istKleinunternehmer: istKleinunternehmer, anlagenSteuerstatusHistorie: anlagenSteuerstatusHistorie)).ToList();
        var felder = stand.Felder.ToDictionary(f => f.Id);
        // SetPair sums the monthly base (basis true) or tax of monthly line va into annual field
        // jahrZeile. Months with no value are skipped, and if every month is empty the field stays
        // untouched.
        void SetPair(int va, int jahrZeile, bool basis = true)
        {
            var werte = monate.Select(m => m.Zeilen.Single(z => z.Zeile == va)).Select(z => basis ? z.VorbelegungBemessung : z.VorbelegungSteuer).Where(v => v is not null).ToList();
            if (werte.Count == 0) return;
            var betrag = werte.Sum(v => v!.Value);
            if (basis && (va == 13 || va == 14 || va == 15))
            {
                var satz = va == 13 ? 19m : va == 14 ? 7m : 0m;
                var nutzung = monate.SelectMany(m => m.AnlagenNutzungen).Where(n => va == 15 ? n.Steuersatz != 19m && n.Steuersatz != 7m : n.Steuersatz == satz).Sum(n => n.Bemessungsgrundlage);
                betrag -= nutzung;
                // If only usage values made up the total, the field is left unset instead of
                // showing zero.
                if (betrag == 0m && nutzung != 0m) return;
            }
            var c = felder[$"U26_{jahrZeile:000}_{(basis ? "B" : "T")}"]; c.Betrag = betrag; c.VorbelegungBetrag = c.Betrag;
        }
        SetPair(13, 24); SetPair(14, 27); SetPair(15, 30); SetPair(19, 42); SetPair(22, 45); SetPair(38, 85, false);
        // Anlagen-Nutzungswertabgaben gesondert ausweisen: im Monatsfeld enthalten, im Jahresformular in eigener Zeile.
        foreach (var nutzungen in monate.SelectMany(m => m.AnlagenNutzungen).Where(n => n.Bemessungsgrundlage != 0m).GroupBy(n => n.Steuersatz))
        {
            var zeile = nutzungen.Key == 19m ? 26 : nutzungen.Key == 7m ? 29 : 32;
            var c = felder[$"U26_{zeile:000}_B"]; c.Betrag = nutzungen.Sum(n => n.Bemessungsgrundlage); c.VorbelegungBetrag = c.Betrag;
        }
        // Picks the monthly income rows that are exactly asset usage entries, matching receipt,
        // month, net amount and rate.
        var nutzungsdetails = monate.SelectMany(m => m.Belege.Where(b => b.IstEinnahme && m.AnlagenNutzungen.Any(n => n.BelegId == b.BelegId && n.Monat == b.Datum.Month && n.Bemessungsgrundlage == b.Netto && n.Steuersatz == b.UstProzent))).ToHashSet();
        var jahresZuordnung = new Dictionary<int, int>();
        foreach (var detail in monate.SelectMany(m => m.Belege).Where(b => !nutzungsdetails.Contains(b) && (b.FormularZeilen.Contains(36) || b.FormularZeilen.Any(n => n == 13 || n == 14 || n == 15))))
        {
            var beleg = quelle.FirstOrDefault(b => b.Id == detail.BelegId); if (beleg is null) continue;
            // A failing or missing tax snapshot skips the row without a note.
            DocumentTaxSnapshot? snapshot; try { snapshot = steuer[beleg].Value; } catch { continue; } if (snapshot is null) continue;
            int? unjahr = null;
            if (detail.FormularZeilen.Contains(36))
            {
                var belegvoraussetzung = snapshot.OssSupplyType == OssSupplyType.OtherB2CService
                    || snapshot.ThresholdStatus is OssThresholdStatus.ThresholdExceededPriorYear or OssThresholdStatus.ThresholdExceededCurrentYear or OssThresholdStatus.ThresholdWaived or OssThresholdStatus.NotApplicable;
                if (belegvoraussetzung) unjahr = 81;
                else stand.QuellHinweise.Add($"Beleg {beleg.BelegNr}: Auslandsumsatz {beleg.Netto:N2} EUR nach Jahreszeile 78/81 aufteilen. Zeile 78 gilt nur für den belegten Verzicht bei Vorjahresumsatz bis 10.000 EUR und bis zum Überschreiten im laufenden Jahr; OSS allein belegt diese Voraussetzungen nicht.");
            } else if (OssSupplyTypeInfo.CountsTowardThreshold(snapshot.OssSupplyType) && snapshot.ThresholdRelevant && snapshot.ThresholdStatus == OssThresholdStatus.BelowThreshold && snapshot.ReportingRoute == ReportingRoute.GermanDomesticVat && string.Equals(snapshot.PlaceOfSupplyCountry, "DE", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(snapshot.DestinationCountry) && !string.Equals(snapshot.DestinationCountry, "DE", StringComparison.OrdinalIgnoreCase))
                unjahr = 77;
            if (unjahr is not null)
            {
                // Amounts add up across rows; the receipt's annual line is recorded for the
                // snapshot and for the detail lines below.
                var c = felder[$"U26_{unjahr:000}_B"]; c.Betrag = (c.Betrag ?? 0m) + detail.Netto; c.VorbelegungBetrag = c.Betrag; jahresZuordnung[beleg.Id] = unjahr.Value;
            }
        }
        stand.QuellHinweise.Add("Jahresvorbelegung aus frischen Belegdaten. Ganze Euro werden erst nach Jahressummierung gekürzt; Monatssteuerbeträge werden nicht als Jahressteuer übernommen.");
        stand.QuellHinweise.Add("Nur belegte Standardfälle und dokumentierte Anlagen-Nutzungswertabgaben sind vorbelegt. Weitere Wertabgaben, Erwerbe, Reverse Charge, § 15a, § 14c, Reise-/Differenzbesteuerung, Anzahlungen und Jahreskorrekturen anhand der amtlichen Felder ergänzen und prüfen.");
        // The total is formatted with German culture, for example 1234.5 becomes "1.234,50".
        if (monate.Any(m => m.Zeilen.Single(z => z.Zeile == 23).VorbelegungBemessung is not null)) stand.QuellHinweise.Add("Steuerfreie Umsätze ohne Vorsteuerabzug: Die Belege unterscheiden nicht verlässlich zwischen Jahreszeilen 51 bis 54. Gesamtsumme " + monate.Sum(m => m.Zeilen.Single(z => z.Zeile == 23).VorbelegungBemessung.GetValueOrDefault()).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " EUR manuell nach Befreiungstatbestand aufteilen.");
        stand.QuellHinweise.AddRange(monate.SelectMany(m => m.Hinweise)); stand.QuellHinweise = stand.QuellHinweise.Distinct().ToList();
        stand.SperrendeQuellHinweise.AddRange(monate.SelectMany(m => m.SperrendeQuellHinweise));
        stand.SperrendeQuellHinweise = stand.SperrendeQuellHinweise.Distinct().ToList();
        // The snapshot holds the full monthly states, and the hash is taken over exactly this
        // string.
        stand.Belege = monate.SelectMany(m => m.Belege).ToList(); stand.QuellstandJson = JsonConvert.SerializeObject(new { SchemaVersion = 1, Jahr = jahr, IstVersteuerung = istVersteuerung, DoppelteQuellIds = doppelt.OrderBy(i => i).ToArray(), JahresZuordnungen = jahresZuordnung, Monate = monate });
        stand.QuellstandHash = Hash(stand.QuellstandJson);
        var zeilenMap = new Dictionary<int,int>{{13,24},{14,27},{15,30},{19,42},{22,45},{38,85}};
        // Indices are taken before the copy below, because membership in nutzungsdetails is tested
        // against the objects from the monthly runs.
        var unbelegteNutzungszeilen = stand.Belege.Select((b,i)=>(b,i)).Where(p => !nutzungsdetails.Contains(p.b)).Select(p=>p.i).ToHashSet();
        // A JSON round trip makes new detail objects, so the annual edits do not change the
        // monthly detail objects.
        stand.Belege = JsonConvert.DeserializeObject<List<UStVABelegDetail>>(JsonConvert.SerializeObject(stand.Belege))!;
        foreach (var (b,i) in stand.Belege.Select((b,i)=>(b,i)))
        {
            var alte = b.FormularZeilen.ToList(); b.FormularZeilen = unbelegteNutzungszeilen.Contains(i) ? alte.Where(zeilenMap.ContainsKey).Select(n=>zeilenMap[n]).Distinct().ToList() : [b.UstProzent == 19m ? 26 : b.UstProzent == 7m ? 29 : 32];
            if (jahresZuordnung.TryGetValue(b.BelegId, out var zeile)) b.FormularZeilen.Add(zeile);
            b.Hinweis = "UStVA-Quellprojektion: " + b.Hinweis + (b.FormularZeilen.Count > 0 ? " Jahresvorschlag Zeile(n) " + string.Join(", ", b.FormularZeilen) + "." : " Jahresfeldzuordnung manuell prüfen.");
        }
        // Totals are recalculated only after every field has been set.
        UStJahrFormular2026.Neuberechnen(stand); return stand;
    }

    public static IReadOnlyList<string> PruefeQuellstand(UStJahrFormularStand stand)
    {
        // With neither snapshot nor hash there is nothing to check; if only one is present, the
        // hash check below fails.
        if (string.IsNullOrEmpty(stand.QuellstandJson) && string.IsNullOrEmpty(stand.QuellstandHash)) return Array.Empty<string>();
        if (string.IsNullOrEmpty(stand.QuellstandJson) || stand.QuellstandHash != Hash(stand.QuellstandJson))
            return ["Der gespeicherte Jahres-Belegauszug stimmt nicht mit seinem Prüfabdruck überein. Quelle erneut laden und Angaben prüfen."];
        // Parse and cast failures of the listed types return a single message; any other exception
        // propagates.
        try
        {
            var json = JObject.Parse(stand.QuellstandJson);
            // Requires an integer SchemaVersion of 1, the form's year, and exactly twelve months.
            if (json["SchemaVersion"]?.Type != JTokenType.Integer || json["Jahr"]?.Type != JTokenType.Integer
                || (int?)json["SchemaVersion"] != 1 || (int?)json["Jahr"] != stand.Jahr
                || json["Monate"] is not JArray monate || monate.Count != 12)
                return ["Der Jahres-Belegauszug verwendet eine unpassende Struktur oder ein anderes Jahr."];
            var meldungen = new List<string>();
            foreach (var monat in monate)
            {
                // Each month is read back as a monthly form and checked with the monthly asset
                // source check; duplicate messages are then removed.
                var vorbelegung = monat.ToObject<BribeRio.SharedModels.Tax.UStVa.UStVaFormularStand>();
                if (vorbelegung is null) meldungen.Add("Ein Monat der gespeicherten Jahresquelle ist leer.");
                else meldungen.AddRange(BribeRio.SharedModels.Tax.UStVa.UStVaFormularVorbelegung.PruefeAnlagenQuellen(vorbelegung));
            }
            if (meldungen.Count > 0) return meldungen.Distinct(StringComparer.Ordinal).ToArray();
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidCastException or OverflowException) { return ["Der Jahres-Belegauszug ist kein gültiges JSON mit passenden Datentypen."]; }
        return Array.Empty<string>();
    }
    /// <summary>
    /// Receipts become dictionary keys once each; the loader runs on first access to a value, and a
    /// null loader gives null values.
    /// </summary>
    private static Dictionary<BelegModel, Lazy<T?>> Cache<T>(IEnumerable<BelegModel> belege, Func<BelegModel, T?>? laden) where T : class
        => belege.Distinct().ToDictionary(b => b, b => new Lazy<T?>(() => laden?.Invoke(b)));
    /// <summary>
    /// Produces uppercase hex of the SHA-256 hash over the UTF-8 bytes.
    /// </summary>
    private static string Hash(string json) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
}
