/*
 * Folds a yearly interest calculation (SzRechner2026.Berechnen) into an EÜR form state. Anwenden
 * runs the calculation, feeds its field contributions to the caller's addiere callback, checks
 * every loan or interest split against the report's source positions, and returns the ids of
 * sources whose splits fully explain their payment. ErgaenzeGewinnkorrekturen is then called with
 * the accumulated field dictionary: it checks interest marked as already included in other
 * expenses and adds two correction sums to SZ fields. Problems never throw; they are recorded as
 * notices through EuerFormular2026.Melde on the shared state.
 */
namespace BribeRio.SharedModels.Tax.Euer.Formular;

public static class SzFormularIntegration2026
{
    /// <summary>
    /// Sign convention: Auszahlung counts positive and every other kind negative, with a missing
    /// amount read as zero, so Auszahlung 500 gives 500 and Zins 120 gives -120.
    /// </summary>
    internal static decimal BetragMitVorzeichen(SzQuellenzuordnung2026 z) => z.Art switch
    {
        SzQuellenart2026.Auszahlung => z.Betrag ?? decimal.Zero,
        _ => -(z.Betrag ?? decimal.Zero)
    };

    /// <summary>
    /// The range test relies on the enum order, accepting every EuerFieldKey value from
    /// StaatlicheZuschuesse through AndereStaatlicheZuschuesse.
    /// </summary>
    public static bool IstErsetzbareQuelle(EuerFormularQuellposition q) => !q.Id.StartsWith("Befund:", StringComparison.Ordinal) && q.Id != "BerichtSperre"
        && (q.SemantischesFeld is EuerFieldKey.OtherOperatingExpense or >= EuerFieldKey.StaatlicheZuschuesse and <= EuerFieldKey.AndereStaatlicheZuschuesse or EuerFieldKey.Unclassified);

    public static HashSet<string> Anwenden(EuerFormularStand s, Action<string, decimal> addiere, ISet<string> bereitsVerwendet)
    {
        var verwenden = new HashSet<string>(StringComparer.Ordinal);
        var sz = s.Sz; if (sz is null) return verwenden;
        var ergebnis = SzRechner2026.Berechnen(sz, s.Jahr);
        s.Hinweise.AddRange(ergebnis.Hinweise);
        // A structural notice stops the integration after its notices are copied: no contributions
        // are added and an empty set is returned.
        if (ergebnis.Hinweise.Any(h => h.Code == "SzStruktur")) return verwenden;
        void k(string code, string text, string quelle = "") => EuerFormular2026.Melde(s, code, text, true, quelle);
        if (!s.AnlageSzBeifuegen) k("SzNichtBeigefuegt", "Die aktivierte Schuldzinsenberechnung benötigt die beigefügte Anlage SZ.");
        // A manually filled managed field is only flagged; the calculated contributions below are
        // still added to it.
        foreach (var f in s.Felder.Where(f => SzRechner2026.VerwalteteFeldIds.Contains(f.Id) && f.Manuell.HasValue)) k("SzManuellKonflikt", $"Die Jahresberechnung und eine manuelle Ergänzung belegen dasselbe Feld. Vor der Ausgabe ausdrücklich abgleichen: {f.Id}");
        foreach (var (feld, betrag) in ergebnis.Feldbeitraege) addiere(feld, betrag);
        // Sources are grouped by id so that a split can demand exactly one matching source;
        // duplicate ids fail as missing.
        var quellen = s.Quellpositionen.GroupBy(q => q.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        foreach (var gruppe in (sz.Quellenzuordnungen ?? []).GroupBy(z => z.QuellId ?? "", StringComparer.Ordinal))
        {
            var quellid = gruppe.Key;
            if (!(quellen.TryGetValue(quellid, out var treffer) && treffer.Length == 1))
            {
                k("SzQuelleFehlt", $"Die Darlehens-/Zinszuordnung benötigt eine eindeutig vorhandene Berichtsquelle: {quellid}", quellid);
                continue;
            }
            var q = treffer[0];
            // If any interest split points to an interest entry already included in other
            // expenses, the whole group is skipped without a notice and is not returned.
            if (gruppe.Any(z => z.Art == SzQuellenart2026.Zins && sz.Zinsen.Any(j => j.Id == z.ZinsId && j.BereitsInAnderenAusgabenEnthalten))) continue;
            if (bereitsVerwendet.Contains(quellid)) k("SzQuelleDoppelt", "Diese Quelle wird bereits von einer Abzugs- oder Anlagenberechnung verwendet.", quellid);
            else if (!IstErsetzbareQuelle(q)) k("SzQuelleArt", "Diese Quellart darf nicht als Darlehens-/Zinszahlung ersetzt werden.", quellid);
            else if (q.Gesperrt && (!q.Geklaert || string.IsNullOrWhiteSpace(q.Klaerung))) k("SzQuelleGesperrt", $"Den ursprünglichen Quellenbefund vor einer Darlehens-/Zinsaufteilung ausdrücklich klären: {q.Befund}", quellid);
            else
            {
                var z = gruppe.ToList();
                // A split fails if any line lacks an amount, a reason or a defined kind, if the
                // signed sum differs from the source amount, or if a nonzero share has the
                // opposite sign. Example: source -1000 split as Tilgung 800 and Zins 200 sums to
                // -1000 and passes; Auszahlung 1000 against it fails.
                if (z.Any(x => !x.Betrag.HasValue || string.IsNullOrWhiteSpace(x.Begruendung) || !Enum.IsDefined(x.Art)) || z.Sum(BetragMitVorzeichen) != q.Betrag || z.Any(x => BetragMitVorzeichen(x) != decimal.Zero && Math.Sign(BetragMitVorzeichen(x)) != Math.Sign(q.Betrag))) k("SzQuelleBetrag", "Die belegten Aufteilungen müssen den ursprünglichen Zahlungsbetrag vollständig und in derselben Zahlungsrichtung erklären (Auszahlung positiv, Tilgung/Zins negativ; Zinserstattung mit negativem Zinsanteil).", quellid);
                else if (z.GroupBy(x => (x.Art, x.DarlehenId, x.ZinsId)).Any(g => g.Count() > 1)) k("SzQuelleDoppelt", "Dieselbe Quellenaufteilung ist mehrfach erfasst. Gleiche Teilbeträge zu einer Zeile zusammenfassen.", quellid);
                else verwenden.Add(quellid);
            }
        }
        // Sources already aimed at either interest target field must have passed above; skipped or
        // rejected ones are flagged here.
        foreach (var q in s.Quellpositionen.Where(q => q.ZielfeldId is "E26_056_232" or "E26_057_234"))
        {
            if (!verwenden.Contains(q.Id)) k("SzZinsQuelleOffen", $"Eine bisher als Schuldzins zugeordnete Berichtsquelle ist noch nicht vollständig mit der Jahreszinsliste abgeglichen: {q.Text}", q.Id);
        }
        return verwenden;
    }

    private static void PruefeEnthalteneZinsen(EuerFormularStand s, Dictionary<string, EuerFormularFeld> felder)
    {
        // A null interest entry anywhere makes the whole check return without notices.
        var zinsen = s.Sz?.Zinsen; if (zinsen is null || zinsen.Any(z => z is null)) return;
        void k(string code, string text) => EuerFormular2026.Melde(s, code, text, true, "");
        var andere = zinsen.Where(z => z.Art == SzZinsart2026.AndereBetriebsausgaben).ToArray();
        if (andere.Any(z => z.AndereZielfeldId == "E26_066_172" && z.Betrag.GetValueOrDefault() != decimal.Zero)
            && s.Abzugsfaelle.Any(a => a.Art == EuerAbzugsart2026.ArbeitszimmerJahrespauschale && a.Abziehbar.HasValue))
            k("SzArbeitszimmerPauschale", "Bei der Arbeitszimmer-Jahrespauschale dürfen tatsächliche Arbeitszimmerzinsen weder zusätzlich abgezogen noch als enthaltene abziehbare Zinsen für SZ behandelt werden. Tatsächliche Kosten und gewähltes Abzugsverfahren abgleichen.");
        // Jeder als „enthalten“ bezeichnete Fall einer Zielzeile ist verpflichtend zusammenzuzählen.
        foreach (var gruppe in andere.Where(z => z.BereitsInAnderenAusgabenEnthalten).GroupBy(z => z.AndereZielfeldId ?? "", StringComparer.Ordinal))
        {
            var enthalten = gruppe.Sum(z => z.Betrag.GetValueOrDefault());
            var vorhanden = felder.TryGetValue(gruppe.Key, out var f) ? f.Betrag.GetValueOrDefault() : decimal.Zero;
            var vorgetragen = andere.Where(z => !z.BereitsInAnderenAusgabenEnthalten && z.AndereZielfeldId == gruppe.Key).Sum(z => z.Betrag.GetValueOrDefault());
            // Example: field holds 1000, interest added separately to it is 300, interest marked
            // included is 800; 800 exceeds 1000 - 300 = 700, so it is flagged.
            if (enthalten > decimal.Zero && enthalten > vorhanden - vorgetragen) k("SzZinsEnthaltenBetrag", $"Die zusammen als enthalten bezeichneten Zinsen übersteigen die bisherigen Ausgaben in {gruppe.Key}. Den belegten Gesamtbetrag und sämtliche darin enthaltenen Zinsfälle gemeinsam abgleichen.");
        }
    }

    public static void ErgaenzeGewinnkorrekturen(EuerFormularStand s, Dictionary<string, EuerFormularFeld> felder)
    {
        // A missing field or amount reads as zero.
        decimal F(string id) => felder.TryGetValue(id, out var f) ? f.Betrag.GetValueOrDefault() : decimal.Zero;
        var sz = s.Sz; if (sz is null) return;
        // The included-interest check only records notices; it does not change any field amount.
        PruefeEnthalteneZinsen(s, felder);
        // All parts are added except SteuerneutraleKostenersatz, which is subtracted; the sum may
        // be negative.
        var negativ = F(EuerFormular2026.Geschenke)+F(EuerFormular2026.UnbetriebAbzugUngeeignet)+F(EuerFormular2026.MitunternehmerAnderweitigGrenze)+F(EuerFormular2026.DemoZuschlag)+F(EuerFormular2026.SteuererstattungZeitanteil)-F(EuerFormular2026.SteuerneutraleKostenersatz)+F(EuerFormular2026.Unfallkosten)+sz.WeitereNichtAbziehbareAusgaben.GetValueOrDefault();
        EuerFormular2026.Addiere(felder, "SZ26_008_152", negativ);
        EuerFormular2026.Addiere(felder, "SZ26_010_154", F(EuerFormular2026.Ausbildungskostentatbestaende)+sz.VeraeusserungsAufgabeErgebnis.GetValueOrDefault()+sz.Uebergangskorrektur);
    }
}
