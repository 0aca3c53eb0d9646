/*
 * Merges the AVEÜR working state held in s.Aveuer into a 2026 EÜR form state. It decides which
 * existing source positions the asset list may replace, reports each inconsistency through
 * EuerFormular2026.Melde, and passes the calculator's field contributions to the caller's addiere
 * callback. Anwenden drives the flow: it checks the stored register copy against the report JSON,
 * runs AveuerRechner2026.Berechnen, then validates each listed replaced id in turn and returns
 * only the ids that pass every check. Input VAT sources become replaceable only when
 * AktivierteVorsteuerQuellen ties them to one register asset whose non-deductible VAT was
 * capitalised. Ereignis groups ids of the form E{index}:Q..:Z..:K{k} into payment events, so a
 * replaced sale and its VAT can be checked as a pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Tax.Euer.Formular;

namespace BribeRio.SharedModels.Tax.Euer.Formular;

public static class AveuerFormularIntegration2026
{
    /// <summary>
    /// Ids starting with "Befund:" are refused outright. Otherwise a source qualifies when it is an
    /// asset source, revenue booked to one of the three circulating-asset sale fields, received VAT
    /// or a private withdrawal. Deductible input VAT is not listed here and is admitted only
    /// through AktivierteVorsteuerQuellen.
    /// </summary>
    public static bool IstErsetzbareQuelle(EuerFormularQuellposition q)
    {
        // Befunde enthalten keinen Zahlungsbetrag und dürfen nicht in eine Abzugsrechnung gelangen.
        if (q.Id.StartsWith("Befund:", StringComparison.Ordinal)) return false;
        return IstAnlagenquelle(q) || IstUmlauferloes(q) ||
            q.SemantischesFeld is EuerFieldKey.ReceivedVat or EuerFieldKey.PrivateWithdrawal;
    }

    /// <summary>
    /// Lists every source position the asset list may replace: the generally replaceable ones, plus
    /// the input VAT sources that the report ties to a capitalised register asset.
    /// </summary>
    public static IReadOnlyList<EuerFormularQuellposition> ErsetzbareQuellen(EuerFormularStand s)
    {
        var aktivierteVorsteuer = AktivierteVorsteuerQuellen(s);
        return s.Quellpositionen
            .Where(q => IstErsetzbareQuelle(q) || aktivierteVorsteuer.ContainsKey(q.Id))
            .ToArray();
    }

    public static bool IstAnlagenquelle(EuerFormularQuellposition q)
    {
        // && binds tighter than ||. Depreciation, disposal proceeds and disposal book value
        // qualify on any target field, while the three revenue kinds qualify only on E26_019_102.
        return q.SemantischesFeld is EuerFieldKey.Depreciation or EuerFieldKey.AssetDisposalProceeds
            or EuerFieldKey.AssetDisposalBookValue ||
            q.SemantischesFeld is EuerFieldKey.OperatingRevenueTaxable
            or EuerFieldKey.OperatingRevenueTaxFree or EuerFieldKey.OtherOperatingIncome
                && q.ZielfeldId == "E26_019_102";
    }

    private static bool IstUmlauferloes(EuerFormularQuellposition q)
    {
        // Revenue of the three kinds qualifies only when its target field is E26_012_111,
        // E26_015_112 or E26_016_103; revenue on any other target field is not matched here.
        return q.SemantischesFeld is EuerFieldKey.OperatingRevenueTaxable or EuerFieldKey.OperatingRevenueTaxFree
                or EuerFieldKey.OtherOperatingIncome
            && q.ZielfeldId is "E26_012_111" or "E26_015_112" or "E26_016_103";
    }

    private static bool HatUmlaufbezug(EuerFormularQuellposition q, AveuerArbeitsstand2026 av)
    {
        var bezuege = av.Quellenzuordnungen.Where(z => z.QuellId == q.Id).ToArray();
        // Requires exactly one assignment for the source with a non-blank reason. It also requires
        // exactly one asset with that id that is included in the year, belongs to the special
        // current-asset class and names the same revenue target field as the source.
        return bezuege.Length == 1 && !string.IsNullOrWhiteSpace(bezuege[0].Begruendung) &&
               av.Anlagen.Count(a => a.Id == bezuege[0].AnlageId && !a.NichtImJahrEnthalten &&
                                      a.Klasse == AveuerAnlagenklasse.BesonderesUmlaufvermoegen &&
                                      a.EinnahmenZielfeldId == q.ZielfeldId) == 1;
    }

    /// <summary>
    /// Passes true as the fourth argument; the one direct EuerFormular2026.Melde call below, for
    /// the VAT reconciliation notice, passes false instead.
    /// </summary>
    private static void Melde(EuerFormularStand s, string code, string text, string id = "")
        => EuerFormular2026.Melde(s, code, text, true, id);

    /// <summary>
    /// Returns the ids of the sources the asset list replaces. A missing AVEÜR state yields an
    /// empty set, and a structurally broken state yields an empty set plus a report. Apart from
    /// these two early exits, reports do not stop processing: an unconfirmed reconciliation or a
    /// register mismatch is reported and the method continues. No id in bereitsVerwendet can end up
    /// in the result.
    /// </summary>
    public static HashSet<string> Anwenden(
        EuerFormularStand s, Action<string, decimal> addiere, HashSet<string> bereitsVerwendet)
    {
        var verwendet = new HashSet<string>(StringComparer.Ordinal);
        var av = s.Aveuer;
        if (av is null) return verwendet;

        // Anlagen, ErsetzteQuellIds and Quellenzuordnungen are dereferenced without null checks
        // below and in the helpers, so a missing list stops the method here.
        if (av.Anlagen is null || av.ErsetzteQuellIds is null || av.Quellenzuordnungen is null)
        {
            Melde(s, "AveStruktur", "Die gespeicherte Anlagenliste ist beschädigt.");
            return verwendet;
        }

        if (!av.QuellenabgleichBestaetigt)
        {
            Melde(s, "AveQuellenabgleich",
                "Die Anlagenliste und die vorhandenen AfA-, Abgangs- und Erlösquellen vollständig abgleichen und bestätigen.");
        }
        // Must come after the null checks, because PruefeRegisterbezug dereferences s.Aveuer with
        // the null-forgiving operator.
        PruefeRegisterbezug(s);

        // The calculator's result feeds the per-asset input VAT and withdrawal checks below as
        // well as the final field contributions.
        var ergebnis = AveuerRechner2026.Berechnen(av, s.Von, s.Bis);
        var aktivierteVorsteuer = AktivierteVorsteuerQuellen(s);
        s.Hinweise.AddRange(ergebnis.Hinweise);

        // Only AV26_ ids enter this set. Manual values and extra sources on E26_ fields that the
        // calculator also fills are therefore not caught by the two checks that use it.
        var verwaltet = AveuerRechner2026.VerwalteteFeldIds
            .Where(id => id.StartsWith("AV26_", StringComparison.Ordinal)).ToHashSet(StringComparer.Ordinal);
        foreach (var f in s.Felder.Where(f => verwaltet.Contains(f.Id) && f.Manuell.HasValue))
        {
            Melde(s, "AveFeldDoppelt",
                "Dieses AVEÜR-Feld wird aus der Anlagenliste berechnet. Den zusätzlichen manuellen Wert ausdrücklich entfernen oder die Anlagenliste deaktivieren: " + f.Id);
        }

        // Grouping by id with the ordinal comparer exposes duplicates: an id listed twice is
        // reported once, and neither copy is accepted. Each check below reports the id and skips
        // it, so an id reaches the result only after passing all of them.
        foreach (var gruppe in av.ErsetzteQuellIds.GroupBy(id => id, StringComparer.Ordinal))
        {
            var id = gruppe.Key;
            if (gruppe.Count() != 1 || bereitsVerwendet.Contains(id))
            {
                Melde(s, "AveQuelleDoppelt",
                    "Diese Quelle wird mehrfach oder bereits in einer Abzugsberechnung verwendet: " + id, id);
                continue;
            }

            var quelle = s.Quellpositionen.Where(q => q.Id == id).ToArray();
            // Zero matching positions and several matching positions are both rejected.
            if (quelle.Length != 1)
            {
                Melde(s, "AveQuelleFehlt",
                    "Die zu ersetzende Anlagenquelle fehlt oder ist nicht eindeutig: " + id, id);
                continue;
            }
            var q = quelle[0];
            if (!IstErsetzbareQuelle(q) && !aktivierteVorsteuer.ContainsKey(q.Id))
            {
                Melde(s, "AveQuelleUnzulaessig",
                    "Nur zugehörige AfA-, Buchwert-, Erlös-, Umsatzsteuer- und Sachentnahmequellen dürfen durch die Anlagenliste ersetzt werden: " + q.Text, id);
                continue;
            }
            // A locked source passes only when it is marked clarified and its clarification text
            // is non-blank.
            if (q.Gesperrt && (!q.Geklaert || string.IsNullOrWhiteSpace(q.Klaerung)))
            {
                Melde(s, "AveQuelleGesperrt",
                    "Den ursprünglichen Quellenbefund ausdrücklich mit Begründung klären: " + q.Text + ": " + q.Befund, id);
                continue;
            }
            // Received VAT needs a partner sale in the same event that is itself replaced,
            // justified and assigned to the same asset id.
            if (q.SemantischesFeld == EuerFieldKey.ReceivedVat &&
                !HatAusgewaehltenErloes(q, s.Quellpositionen, av, bereitsVerwendet))
            {
                Melde(s, "AveQuelleUmsatzsteuer",
                    "Die Umsatzsteuer darf nur zusammen mit der eindeutig zugehörigen Erlösquelle desselben Zahlungsereignisses und derselben Anlagenzuordnung (oder gemeinsamem Ausschluss) ersetzt werden: " + q.Text, id);
                continue;
            }

            var bezuege = av.Quellenzuordnungen.Where(z => z.QuellId == id).ToArray();
            // A blank AnlageId is accepted as a justified exclusion, while a non-blank one must
            // name exactly one asset in the list. In both cases exactly one assignment with a
            // reason is required.
            if (bezuege.Length != 1 || string.IsNullOrWhiteSpace(bezuege[0].Begruendung) ||
                (!string.IsNullOrWhiteSpace(bezuege[0].AnlageId) &&
                 av.Anlagen.Count(a => a.Id == bezuege[0].AnlageId) != 1))
            {
                Melde(s, "AveQuelleAnlagenbezug",
                    "Für diese ersetzte Quelle einen eindeutigen Anlagenfall und Begründung oder einen ausdrücklich begründeten Ausschluss angeben: " + q.Text, id);
                continue;
            }

            // Nicht abziehbare Vorsteuer ist Teil der Anschaffungskosten und wird nicht
            // zusätzlich abgezogen; ihre Zuordnung erfolgt ausschließlich über den
            // ursprünglichen Anlagenfall.
            if (q.SemantischesFeld == EuerFieldKey.DeductibleInputVat)
            {
                // Null when the report does not tie this input VAT source to a register asset.
                var registeranlage = aktivierteVorsteuer.GetValueOrDefault(q.Id);
                var belegteAnlage = av.Anlagen.FirstOrDefault(a => a.Id == bezuege[0].AnlageId);
                // For an asset acquired on or after the period start, the year's additions are
                // compared; otherwise its historical acquisition cost is used. Either value must
                // equal the register base, which already includes the non-deductible VAT: net 1000
                // plus VAT 190 requires 1190 here. A missing asset yields 0 and is rejected below.
                var belegteAk = belegteAnlage is null ? 0m :
                    (belegteAnlage.Anschaffungsdatum.Date >= s.Von.Date ? belegteAnlage.Zugaenge : belegteAnlage.HistorischeAnschaffungskosten);
                // The assigned asset must be the same register asset and receipt, be included in
                // the year, and have the same depreciation base. It must also be fully owned and
                // have produced at least one field contribution in the calculation.
                if (registeranlage is null || belegteAnlage is null || belegteAnlage.NichtImJahrEnthalten ||
                    belegteAnlage.RegisterId != registeranlage.Id ||
                    belegteAnlage.QuellBelegId != registeranlage.QuellBelegId ||
                    belegteAnlage.AfaBemessungsgrundlage != registeranlage.Bemessungsgrundlage ||
                    belegteAk != registeranlage.Bemessungsgrundlage ||
                    belegteAnlage.EigentumsanteilProzent != 100m ||
                    !ergebnis.Anlagen.Any(a => a.Id == belegteAnlage.Id && a.Feldbeitraege.Count > 0))
                {
                    Melde(s, "AveQuelleVorsteuerAnlagenbezug",
                        "Die nachweislich nicht abziehbare Vorsteuer darf nur der ursprünglichen, tatsächlich berechneten Anlage mit vollständig erfassten Anschaffungskosten einschließlich dieser Umsatzsteuer zugeordnet werden: " + q.Text, id);
                    continue;
                }
                EuerFormular2026.Melde(s, "AveVorsteuerUmsatzsteuerAbgleich",
                    "Die begründete Zuordnung der nicht abziehbaren Vorsteuer korrigiert nur die EÜR. Umsatzsteuer-Voranmeldung und Umsatzsteuer-Jahreserklärung bleiben unverändert und müssen gesondert mit dieser Entscheidung abgeglichen werden.", false, id);
            }

            // Auch saldierte Sachentnahmequellen müssen genau gegen die im Anlagenfall
            // errechnete Sachentnahme dieser Anlage stehen. Andernfalls entsteht ohne
            // sichtbaren Fehler zu hoher Abzug und zu niedrige Entnahme oder umgekehrt.
            if (q.SemantischesFeld == EuerFieldKey.PrivateWithdrawal)
            {
                // All replaced withdrawal sources assigned to this asset are summed together, so
                // each of them is checked against the same total.
                var anlageId = bezuege[0].AnlageId;
                var erwartet = ergebnis.Anlagen.FirstOrDefault(a => a.Id == anlageId);
                // E26_107_122 is the field that receives the asset's computed withdrawal
                // contribution.
                var erwarteterBetrag = erwartet is not null
                    ? erwartet.Feldbeitraege.GetValueOrDefault("E26_107_122") : 0m;
                // Withdrawal sources are negative amounts, so any positive one fails, and their
                // negated sum must equal that contribution. For example, a contribution of 119 is
                // matched by sources of -100 and -19, but not by -100 alone. An asset id with no
                // entry in the calculated result also fails.
                var summierteQuellen = s.Quellpositionen.Where(p =>
                        p.SemantischesFeld == EuerFieldKey.PrivateWithdrawal && av.ErsetzteQuellIds.Contains(p.Id) &&
                        av.Quellenzuordnungen.Count(z => z.QuellId == p.Id && z.AnlageId == anlageId) == 1)
                    .ToArray();
                if (erwartet is null || !erwartet.Feldbeitraege.ContainsKey("E26_107_122") ||
                    summierteQuellen.Any(p => p.Betrag > 0m) || summierteQuellen.Sum(p => -p.Betrag) != erwarteterBetrag)
                {
                    Melde(s, "AveQuelleEntnahmeBetrag",
                        "Die ersetzten Entnahmequellen müssen zusammen genau die aktuelle Sachentnahme dieser Anlage einschließlich Umsatzsteuer belegen. Zusätzliche Geldentnahmen nicht mit ersetzen: " + q.Text, id);
                    continue;
                }
            }

            // Ordinary revenue on the circulating-asset fields is replaced only when its single
            // assignment leads to a matching sale of special current assets.
            if (IstUmlauferloes(q) && !HatUmlaufbezug(q, av))
            {
                Melde(s, "AveQuelleUmlaufbezug",
                    "Eine gewöhnliche Betriebseinnahme darf nur durch den konkret zugeordneten Verkauf besonderen Umlaufvermögens mit derselben Einnahmenkategorie ersetzt werden: " + q.Text, id);
                continue;
            }

            verwendet.Add(id);
        }

        // Every source left unreplaced is checked again. Asset sources are reported as not
        // reconciled, and any other source targeting a managed AV26_ field is reported as a double
        // booking.
        foreach (var q in s.Quellpositionen.Where(q => !verwendet.Contains(q.Id)))
        {
            if (IstAnlagenquelle(q))
                Melde(s, "AveQuelleOffen", "Diese AfA-/Abgangsquelle ist noch nicht mit der Anlagenliste abgeglichen: " + q.Text, q.Id);
            else if (q.ZielfeldId is not null && verwaltet.Contains(q.ZielfeldId))
                Melde(s, "AveQuelleDoppelbelegung",
                    "Eine Quelle ist zusätzlich einem von der Anlagenliste verwalteten AVEÜR-Feld zugeordnet: " + q.Text, q.Id);
        }

        // Capitalised input VAT that was not replaced would be deducted on top of being part of
        // the acquisition cost, so each such source is reported with its receipt id.
        foreach (var (id, anlage) in aktivierteVorsteuer.Where(p => !verwendet.Contains(p.Key)))
        {
            Melde(s, "AveVorsteuerAktiviert",
                "Beleg " + anlage.QuellBelegId + ": Die vollständig als nicht abziehbar aktivierte Umsatzsteuer wird zusätzlich als Vorsteuer abgezogen. " +
                "Diese Vorsteuerquelle mit Begründung der ursprünglichen Anlagenkarte zuordnen oder die belegten Quelldaten korrigieren und den Bericht neu aufbauen. " +
                "Die Vorsteuer in UStVA und Umsatzsteuererklärung ebenfalls gesondert prüfen.", id);
        }

        // Eine nicht mit ersetzte Umsatzsteuer zu einem ersetzten Verkauf
        // wird nicht stillschweigend übernommen, sondern blockierend gemeldet.
        foreach (var ust in s.Quellpositionen.Where(q => q.SemantischesFeld == EuerFieldKey.ReceivedVat && !verwendet.Contains(q.Id)))
        {
            // Matching event prefixes tie the VAT to a replaced sale in the same payment event.
            // VAT sources whose id has no event form are never reported by this loop.
            var ereignis = Ereignis(ust.Id);
            if (ereignis is not null && s.Quellpositionen.Any(q => verwendet.Contains(q.Id) && Ereignis(q.Id) == ereignis &&
                    (q.SemantischesFeld == EuerFieldKey.AssetDisposalProceeds || IstUmlauferloes(q) ||
                     q.SemantischesFeld is EuerFieldKey.OperatingRevenueTaxable
                         or EuerFieldKey.OperatingRevenueTaxFree or EuerFieldKey.OtherOperatingIncome
                         && q.ZielfeldId == "E26_019_102")))
                Melde(s, "AveQuelleUmsatzsteuerPartner",
                    "Zum ersetzten Verkauf gehört eine noch nicht abgeglichene Umsatzsteuerquelle. Beide Komponenten ausdrücklich gemeinsam ersetzen: " + ust.Text, ust.Id);
        }

        // Raised only when all of these hold: the asset list yields a nonzero withdrawal, the
        // withdrawal reconciliation is unconfirmed, and another nonzero withdrawal still reaches
        // E26_107_122 through a manual value or an unreplaced source.
        if (ergebnis.Feldbeitraege.GetValueOrDefault("E26_107_122") != 0m &&
            !av.EntnahmenabgleichBestaetigt &&
            (s.Felder.Any(f => f.Id == "E26_107_122" && f.Manuell.GetValueOrDefault() != 0m) ||
             s.Quellpositionen.Any(q => !verwendet.Contains(q.Id) && q.Betrag != 0m &&
                                        (q.SemantischesFeld == EuerFieldKey.PrivateWithdrawal || q.ZielfeldId == "E26_107_122"))))
        {
            Melde(s, "AveEntnahmenabgleich",
                "Die Sachentnahmen aus der Anlagenliste werden einschließlich Umsatzsteuer zusätzlich nach EÜR107 und SZ12 übertragen. " +
                "Bereits enthaltene Entnahmequellen ausdrücklich ersetzen bzw. aus manuellen Gesamtwerten herausrechnen und bestätigen, " +
                "dass die verbliebenen Werte nur zusätzliche Entnahmen enthalten.");
        }

        foreach (var (id, beitrag) in ergebnis.Feldbeitraege)
        {
            // A contribution is passed to addiere only for a catalogue field that is not computed
            // and exists in the form state. Any other id is reported, and its amount is dropped.
            var def = EuerFormularKatalog2026.Felder.FirstOrDefault(f => f.Id == id);
            if (def is null || def.IstBerechnet || s.Felder.All(f => f.Id != id))
            {
                Melde(s, "AveZielfeld", "Die Anlagenrechnung liefert kein zulässiges amtliches Eingabefeld: " + id);
                continue;
            }
            addiere(id, beitrag);
        }

        return verwendet;
    }

    /// <summary>
    /// Maps input VAT source ids to the register asset whose non-deductible VAT they carry. A blank
    /// report, a missing or incomplete register, or missing events give an empty map.
    /// </summary>
    private static Dictionary<string, Anlagegut> AktivierteVorsteuerQuellen(EuerFormularStand s)
    {
        var ergebnis = new Dictionary<string, Anlagegut>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(s.QuellberichtJson))
            return ergebnis;
        try
        {
            var bericht = JsonSerializer.Deserialize<EuerReport>(s.QuellberichtJson);
            if (bericht?.FormularAnlagenRegister is not { } register || !bericht.FormularAnlagenRegisterVollstaendig ||
                bericht.FormularEreignisse is not { } ereignisse)
                return ergebnis;

            // Register entries without a receipt id are ignored. A receipt shared by several
            // register entries is skipped entirely, since its VAT could not be tied to one asset.
            foreach (var gruppenAnlagen in register.Where(a => a.QuellBelegId > 0).GroupBy(a => a.QuellBelegId))
            {
                var anlagen = gruppenAnlagen.ToArray();
                if (anlagen.Length != 1) continue;
                var anlage = anlagen[0];
                // The asset must be fully business-owned, with positive net cost and positive
                // non-deductible VAT, and its base must equal their sum, e.g. 1000 + 190 = 1190.
                if (anlage.Id <= 0 || anlage.AnschaffungskostenNetto <= 0m ||
                    anlage.NichtAbziehbareUst <= 0m || anlage.BetrieblicherAnteil != 100m ||
                    anlage.Bemessungsgrundlage != anlage.AnschaffungskostenNetto + anlage.NichtAbziehbareUst)
                    continue;

                // Der Bericht muss denselben Beleg mit einer Anschaffung belegen.
                var zugeordnet = ereignisse.Select((e, index) => (e, index))
                    .Where(p => p.e.Quelle == EuerVorgangQuelle.Beleg && p.e.QuelleId == anlage.QuellBelegId &&
                                p.e.Komponenten.Any(k => k.Feld == EuerFieldKey.AssetAcquisition))
                    .ToArray();
                // With net 1000 and VAT 190, the receipt passes only if the matched events'
                // acquisition components sum to -1000, their input VAT components to -190 and
                // their payments to -1190. No component may be positive or of another kind. When
                // no event matches, all sums are 0 and the receipt is skipped.
                var komponenten = zugeordnet.SelectMany(p => p.e.Komponenten).ToArray();
                // Der Registerfall wird nur gebunden, wenn die Ereignisse ausschließlich
                // Anschaffungskosten und Vorsteuer mit genau den Registerbeträgen enthalten;
                // abweichende Vorzeichen, Mischungen oder Doppelbuchungen bleiben sichtbar.
                if (komponenten.Any(k => k.Betrag > 0m || (k.Feld is not (EuerFieldKey.DeductibleInputVat or EuerFieldKey.AssetAcquisition))) ||
                    komponenten.Where(k => k.Feld == EuerFieldKey.AssetAcquisition).Sum(k => k.Betrag) != -anlage.AnschaffungskostenNetto ||
                    komponenten.Where(k => k.Feld == EuerFieldKey.DeductibleInputVat).Sum(k => k.Betrag) != -anlage.NichtAbziehbareUst ||
                    zugeordnet.Sum(p => p.e.Zahlbetrag) != -anlage.Bemessungsgrundlage)
                    continue;

                foreach (var (e, index) in zugeordnet)
                {
                    for (var k = 0; k < e.Komponenten.Count; k++)
                    {
                        var komponente = e.Komponenten[k];
                        // Rebuilds the source position key from the event's index in the report,
                        // its source id, its assignment id and the component index. Ereignis later
                        // cuts this key back to the part before :K.
                        var id = $"E{index}:Q{e.QuelleId}:Z{e.ZuordnungId}:K{k}";
                        // Die Zeilennummer allein genügt nicht: eine zeilenidentische
                        // Nachbarbuchung würde unbelegte Beträge anteilig mit zuordnen.
                        if (komponente.Feld == EuerFieldKey.DeductibleInputVat && komponente.Betrag < 0m &&
                            s.Quellpositionen.Count(q => q.Id == id && q.SemantischesFeld == komponente.Feld &&
                                                        q.Betrag == komponente.Betrag) == 1)
                            ergebnis[id] = anlage;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or NotSupportedException)
        {
            // Eine beschädigte Berichtsquelle bleibt ersatzlos nicht abziehbar.
        }
        // After a read failure this returns whatever was collected before it, which is empty when
        // deserialization itself fails.
        return ergebnis;
    }

    /// <summary>
    /// True only when the VAT source has one justified assignment and the same event holds a
    /// qualifying sale source: disposal proceeds, revenue on E26_019_102, or circulating revenue
    /// with a valid link. That sale must be listed exactly once as replaced, not be used elsewhere,
    /// be cleared if locked, and be justified for the same asset id value.
    /// </summary>
    private static bool HatAusgewaehltenErloes(
        EuerFormularQuellposition ust, IReadOnlyList<EuerFormularQuellposition> quellen,
        AveuerArbeitsstand2026 av, ISet<string> bereits)
    {
        var prefix = Ereignis(ust.Id);
        var ustBezug = av.Quellenzuordnungen.Where(z => z.QuellId == ust.Id).ToArray();
        if (ustBezug.Length != 1 || string.IsNullOrWhiteSpace(ustBezug[0].Begruendung))
            return false;
        return prefix is not null && quellen.Any(q => Ereignis(q.Id) == prefix &&
            (q.SemantischesFeld == EuerFieldKey.AssetDisposalProceeds ||
             q.SemantischesFeld is EuerFieldKey.OperatingRevenueTaxable
                 or EuerFieldKey.OperatingRevenueTaxFree or EuerFieldKey.OtherOperatingIncome
                 && q.ZielfeldId == "E26_019_102" ||
             IstUmlauferloes(q) && HatUmlaufbezug(q, av)) &&
            av.Quellenzuordnungen.Count(z => z.QuellId == q.Id) == 1 &&
            av.Quellenzuordnungen.Any(z => z.QuellId == q.Id && z.AnlageId == ustBezug[0].AnlageId && !string.IsNullOrWhiteSpace(z.Begruendung)) &&
            av.ErsetzteQuellIds.Count(id => id == q.Id) == 1 && !bereits.Contains(q.Id) &&
            (!q.Gesperrt || q.Geklaert && !string.IsNullOrWhiteSpace(q.Klaerung)));
    }

    /// <summary>
    /// Returns the event part of a source id by cutting at the last :K, so E3:Q17:Z5:K2 gives
    /// E3:Q17:Z5. Ids that do not start with E, or have no :K after the first character, give null.
    /// </summary>
    private static string? Ereignis(string id)
    {
        var z = id.LastIndexOf(":K", StringComparison.Ordinal);
        return id.StartsWith("E", StringComparison.Ordinal) && z > 0 ? id[..z] : null;
    }

    /// <summary>
    /// Compares the register copy stored in the AVEÜR state with the FormularAnlagenRegister array
    /// in the report JSON. Both are read and written back through AveuerRegisterJson2026, so they
    /// are compared in re-serialized form rather than as raw text.
    /// </summary>
    private static void PruefeRegisterbezug(EuerFormularStand s)
    {
        var av = s.Aveuer!;
        if (string.IsNullOrWhiteSpace(s.QuellberichtJson)) return;
        try
        {
            using var doc = JsonDocument.Parse(s.QuellberichtJson);
            if (!doc.RootElement.TryGetProperty("FormularAnlagenRegister", out var alt) ||
                alt.ValueKind != JsonValueKind.Array)
            {
                // Without a register array in the report, a stored copy has no origin and is
                // reported; when neither exists, there is nothing to compare.
                if (!string.IsNullOrWhiteSpace(av.RegisterJson))
                    Melde(s, "AveRegisterBezug", "Die Registerkopie ist nicht in der gespeicherten Berichtquelle enthalten.");
                return;
            }
            var ursprung = AveuerRegisterJson2026.Deserialisieren(alt.GetRawText());
            var kopie = AveuerRegisterJson2026.Deserialisieren(av.RegisterJson);
            if (AveuerRegisterJson2026.Serialisieren(ursprung) !=
                AveuerRegisterJson2026.Serialisieren(kopie))
                Melde(s, "AveRegisterBezug", "Die Registerkopie weicht von den im Jahresbericht verwendeten Anlagen ab. Herkunft neu übernehmen; fachliche Anpassungen im jährlichen Anlagenfall dokumentieren.");
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException or NotSupportedException)
        {
            Melde(s, "AveRegisterBezug", "Die gespeicherte Registerherkunft ist nicht lesbar.");
        }
    }
}
