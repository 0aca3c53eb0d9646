/*
 * Checks a stored working state for the 2026 interest-deduction side calculation (prior-year
 * carry-forward, profit corrections, loans, interest cases and source allocations) and turns it
 * into per-field amounts, a readable calculation path and blocking hints. Berechnen is the entry
 * point and delegates to BerechnenIntern, which fills one result object and one text builder in a
 * fixed order. Most failed checks add a blocking hint and let the run continue, so all problems
 * are reported together. Only valid parts contribute field amounts. PruefeQuellen runs last
 * because it needs the loan and interest dictionaries built before it.
 */
using System.Globalization;
using System.Text;

namespace BribeRio.SharedModels.Tax.Euer.Formular;

/// <summary>
/// Komplette, fail-closed SZ-Sonderrechnung für Einzelunternehmen und Mitunternehmeranteile.
/// </summary>
public static class SzRechner2026
{
    /// <summary>
    /// Throws ArgumentNullException for a null state. Any decimal overflow inside the calculation
    /// discards everything computed so far and returns a result holding only one blocking range
    /// hint.
    /// </summary>
    public static SzErgebnis2026 Berechnen(SzArbeitsstand2026 s, int jahr = 2026)
    {
        ArgumentNullException.ThrowIfNull(s);
        try { return BerechnenIntern(s, jahr); }
        catch (OverflowException)
        {
            return new SzErgebnis2026 { Hinweise = { new() { Code = "SzBetragsbereich", Text = "Die Schuldzinsenrechnung überschreitet den zulässigen Rechenbereich. Eingaben und Jahresüberträge prüfen.", Sperrend = true } } };
        }
    }

    /// <summary>
    /// The local Fehler adds a blocking hint. FeldDelta adds to a field's running total, so several
    /// contributions to the same id are summed rather than overwritten.
    /// </summary>
    private static SzErgebnis2026 BerechnenIntern(SzArbeitsstand2026 s, int jahr)
    {
        var r = new SzErgebnis2026();
        var b = new StringBuilder();
        void Fehler(string code, string text, string quelle = "") => r.Hinweise.Add(new() { Code = code, Text = text, Sperrend = true, QuellId = quelle });
        void FeldDelta(string id, decimal betrag) => r.Feldbeitraege[id] = r.Feldbeitraege.GetValueOrDefault(id) + betrag;
        // An unsupported year returns at once, with this single hint and no field amounts.
        if (jahr != 2026) { Fehler("SzJahr", "Dieser Rechner unterstützt den Formularjahrgang 2026."); return r; }
        // Returns early because the later steps dereference every collection and element without
        // further null checks.
        if (s.Vorjahre is null || s.Darlehen is null || s.Zinsen is null || s.Quellenzuordnungen is null
            || s.Vorjahre.Any(x => x is null) || s.Darlehen.Any(x => x is null) || s.Zinsen.Any(x => x is null) || s.Quellenzuordnungen.Any(x => x is null))
        { Fehler("SzStruktur", "Die gespeicherten Jahres-, Darlehens-, Zins- oder Quellenangaben sind beschädigt."); return r; }
        // These two confirmations only add hints and do not stop the calculation, so the remaining
        // checks still run.
        if (!s.JahresdatenVollstaendig) Fehler("SzJahresdaten", "Sämtliche Darlehen, gezahlten Zinsen und Erstattungen des Jahres vollständig prüfen und bestätigen.");
        if (!s.QuellenabgleichBestaetigt) Fehler("SzQuellenabgleich", "Darlehensvaluta, Tilgung und Zinsen mit den unveränderten Jahresquellen abgleichen und bestätigen.");

        // The carry-forward year must lie between 1998 and the year before the calculation year.
        // The signed over/under value may be negative, while withdrawals and contributions must be
        // non-negative whole-cent amounts, and the check and evidence must both be present.
        bool vortragOk = s.Vortragsjahr >= 1998 && s.Vortragsjahr <= jahr - 1
            && Geld(s.VortragUeberUnterentnahmen, true) && Geld(s.VortragEntnahmen) && Geld(s.VortragEinlagen)
            && s.VortraegeGeprueft && !string.IsNullOrWhiteSpace(s.VortragsNachweis);
        // A 1998 carry-forward is the starting point, so all three values must be exactly zero.
        if (s.Vortragsjahr == 1998 && !(s.VortragUeberUnterentnahmen == 0m && s.VortragEntnahmen == 0m && s.VortragEinlagen == 0m)) vortragOk = false;
        if (!vortragOk) Fehler("SzVortrag", "Für den bestätigten Schlussstand 1998 bis 2025 alle drei Vortragswerte und den Nachweis angeben. Entnahmen/Einlagen dürfen nicht negativ sein; der Anfang der Rechnung zum 01.01.1999 ist ausdrücklich null.");
        var alleJahre = s.Vorjahre.OrderBy(v => v.Jahr).ToArray();
        // Requires exactly the years after the carry-forward year up to the year before the
        // calculation year, each once. For example, carry-forward 2022 needs 2023, 2024 and 2025,
        // and carry-forward 2025 needs an empty list. The range check is repeated first so that
        // Enumerable.Range never receives a negative count.
        bool foldenJahre = s.Vortragsjahr >= 1998 && s.Vortragsjahr <= jahr - 1
            && alleJahre.Length == jahr - s.Vortragsjahr - 1
            && alleJahre.Select(v => v.Jahr).SequenceEqual(Enumerable.Range(s.Vortragsjahr + 1, jahr - s.Vortragsjahr - 1));
        if (!foldenJahre) Fehler("SzVorjahreFolge", "Die ergänzten Vorjahre müssen lückenlos und genau einmal auf den bestätigten Vortrag folgen und mit 2025 enden.");
        bool vorjahreVollstaendig = true;
        // Each incomplete year adds its own hint. Profit may be negative as a loss.
        foreach (var v in alleJahre)
            if (!Geld(v.Gewinn, true) || !Geld(v.Entnahmen) || !Geld(v.Einlagen) || string.IsNullOrWhiteSpace(v.Nachweis))
            { Fehler("SzVorjahreswerte", $"Für {v.Jahr} maßgeblichen Gewinn/Verlust, nicht negative Entnahmen und Einlagen sowie einen Nachweis vollständig in Cent angeben."); vorjahreVollstaendig = false; }
        // The SZ carry-forward fields receive amounts only when all three prior-year checks
        // passed. The null-forgiving accesses rely on Geld having confirmed HasValue.
        if (vortragOk && foldenJahre && vorjahreVollstaendig)
        {
            decimal kum = s.VortragUeberUnterentnahmen!.Value;
            decimal et = s.VortragEntnahmen!.Value, ei = s.VortragEinlagen!.Value;
            b.AppendLine($"Vortrag zum 31.12.{s.Vortragsjahr}: Über-/Unterentnahmen {Euro(kum)}, Entnahmen {Euro(et)}, Einlagen {Euro(ei)}.");
            foreach (var v in alleJahre)
            {
                // Over-withdrawal for one year is withdrawals minus profit minus contributions.
                // For example, 50,000 − 40,000 − 5,000 = 5,000. With a loss of 10,000 and the same
                // other values, 50,000 − (−10,000) − 5,000 = 55,000.
                decimal diff = v.Entnahmen!.Value - v.Gewinn!.Value - v.Einlagen!.Value;
                kum += diff; et += v.Entnahmen.Value; ei += v.Einlagen.Value;
                r.Jahre.Add(new() { Jahr = v.Jahr, Gewinn = v.Gewinn!.Value, Entnahmen = v.Entnahmen.Value, Einlagen = v.Einlagen.Value,
                    UeberUnterentnahmen = diff, KumulierteUeberUnterentnahmen = kum, KumulierteEntnahmen = et, KumulierteEinlagen = ei });
                b.AppendLine($"{v.Jahr}: {Euro(v.Entnahmen.Value)} Entnahmen − {Euro(v.Gewinn.Value)} Gewinn/Verlust − {Euro(v.Einlagen.Value)} Einlagen = {Euro(diff)} Über-/Unterentnahme; kumuliert {Euro(kum)}.");
            }
            // The cumulative totals after the last year go to the SZ fields for the cumulative
            // over/under-withdrawal, withdrawals and contributions.
            FeldDelta("SZ26_016_315", kum); FeldDelta("SZ26_019_325", et); FeldDelta("SZ26_022_335", ei);
        }
        // All five correction values may be negative, but each must be a whole-cent amount. The
        // check flag and evidence are required as well.
        if (!s.GewinnkorrekturenGeprueft || string.IsNullOrWhiteSpace(s.KorrekturNachweis)
            || !Geld(s.SteuerfreieGewinne, true) || !Geld(s.WeitereNichtAbziehbareAusgaben, true) || !Geld(s.Beteiligungskorrektur, true)
            || !Geld(s.VeraeusserungsAufgabeErgebnis, true) || !Geld(s.Uebergangskorrektur, true))
            Fehler("SzGewinnkorrekturen", "Die vier Gewinnkorrekturen einschließlich ausdrücklicher Nullangaben, Nachweis und Prüfung vollständig erfassen. Ergänzungen dürfen begründet negativ sein.");
        else
        {
            // Only the tax-free profits and the participation correction become field amounts. The
            // other three corrections appear only in the calculation text.
            FeldDelta("SZ26_007_151", s.SteuerfreieGewinne!.Value); FeldDelta("SZ26_009_153", s.Beteiligungskorrektur!.Value);
            b.AppendLine($"SZ7 steuerfreie Gewinne: {Euro(s.SteuerfreieGewinne.Value)}; SZ9 Beteiligungskorrektur: {Euro(s.Beteiligungskorrektur.Value)}. Ergänzungen zu SZ8: {Euro(s.WeitereNichtAbziehbareAusgaben!.Value)}; zu SZ10: Veräußerung/Aufgabe {Euro(s.VeraeusserungsAufgabeErgebnis!.Value)}, zeitliche Übergangskorrektur {Euro(s.Uebergangskorrektur)}.");
        }

        var darlehen = new Dictionary<string, SzDarlehen2026>(StringComparer.Ordinal);
        // Grouping uses ordinal comparison and maps a null Id to the empty key. A blank or
        // duplicated id drops every loan in that group, so interest cases that point to it later
        // fail their loan lookup.
        foreach (var grp in s.Darlehen.GroupBy(d => d.Id ?? "", StringComparer.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(grp.Key) || grp.Count() != 1) { Fehler("SzDarlehensId", "Jedes Darlehen benötigt eine eindeutige Kennung.", grp.Key); continue; }
            var d = grp.Single(); darlehen.Add(grp.Key, d);
            if (string.IsNullOrWhiteSpace(d.Bezeichnung) || string.IsNullOrWhiteSpace(d.Kreditgeber) || string.IsNullOrWhiteSpace(d.Nachweis)) Fehler("SzDarlehensnachweis", "Darlehen/Konto, Kreditgeber und Vertrags-/Kontonachweis vollständig angeben.", d.Id);
            var bal = new decimal?[] { d.Anfangsschuld, d.Auszahlungen, d.Tilgungen, d.Endschuld };
            // Fail-closed: frühere GuV-/Privatrechnungen dürfen ohne exakte SZ-Verwendungsbestätigung nicht verändert werden.
            if (!d.BetrieblicheKapitalbewegungenGeprueft && (bal.Any(v => v.HasValue && v.Value != 0m) || s.Quellenzuordnungen.Any(q => q.DarlehenId == d.Id && q.Art is SzQuellenart2026.Auszahlung or SzQuellenart2026.Tilgung)))
                Fehler("SzDarlehensverwendung", "Auszahlungen und Tilgungen dürfen nur bei ausdrücklich bestätigter betrieblicher Darlehensverwendung aus der Gewinn- und Privatentnahmenrechnung entfernt werden. Private Kapitalbewegungen bleiben private Einlagen/Entnahmen.", d.Id);
            // The balance reconciliation is optional and runs only if at least one of the four
            // values is filled in.
            if (bal.Any(v => v.HasValue))
            {
                // All four values must be non-negative whole cents and must balance. For example,
                // 10,000 + 5,000 − 3,000 = 12,000.
                if (bal.All(v => Geld(v)) && d.Anfangsschuld + d.Auszahlungen - d.Tilgungen == d.Endschuld)
                    b.AppendLine($"Darlehen {d.Bezeichnung}: {Euro(d.Anfangsschuld!.Value)} Anfang + {Euro(d.Auszahlungen!.Value)} Auszahlung − {Euro(d.Tilgungen!.Value)} Tilgung = {Euro(d.Endschuld!.Value)} Ende; Kapitalbeträge sind keine Betriebsausgabe und keine privaten Einlagen/Entnahmen.");
                else Fehler("SzDarlehenssaldo", "Der optionale Darlehensabgleich braucht vier nicht negative Centbeträge: Anfangsschuld + Auszahlungen − Tilgungen = Endschuld.", d.Id);
            }
        }

        var zinsen = new Dictionary<string, SzZins2026>(StringComparer.Ordinal);
        decimal nichtAbzieh = 0m, anderAbzieh = 0m;
        // Interest cases use the same unique-id grouping as loans. The ok flag collects every
        // failed check so that only fully valid cases contribute amounts.
        foreach (var grp in s.Zinsen.GroupBy(z => z.Id ?? "", StringComparer.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(grp.Key) || grp.Count() != 1) { Fehler("SzZinsId", "Jeder Zinsfall benötigt eine eindeutige Kennung.", grp.Key); continue; }
            var z = grp.Single(); zinsen.Add(grp.Key, z); bool ok = true;
            if (string.IsNullOrWhiteSpace(z.DarlehenId) || !darlehen.ContainsKey(z.DarlehenId)) { Fehler("SzZinsdarlehen", "Jeden Zinsfall genau einem vorhandenen Darlehen oder Konto zuordnen.", z.Id); ok = false; }
            // Ein privat veranlasster Zinsfall ist als "Privat" steuerlich zu erfassen; der operative Zufluss
            // bleibt in den EÜR-Quellen durch die Einlage/Entnahmenrechnung erhalten und wird hier nicht korrigiert.
            if (!(Enum.IsDefined(z.Art) && z.Art != SzZinsart2026.Unbestimmt && Geld(z.Betrag, z.Art != SzZinsart2026.Privat)
                  && Geld(z.NichtAbziehbarerAnteil, true) && Math.Abs(z.NichtAbziehbarerAnteil) <= Math.Abs(z.Betrag ?? 0m)
                  && (z.NichtAbziehbarerAnteil == 0m || Math.Sign(z.NichtAbziehbarerAnteil) == Math.Sign(z.Betrag!.Value))
                  && z.VoraussetzungenGeprueft && !string.IsNullOrWhiteSpace(z.Bezeichnung) && !string.IsNullOrWhiteSpace(z.Nachweis)))
            { Fehler("SzZinsgrundlage", "Zinsart, jährlichen Nettozinsaufwand, zulässigen nicht abziehbaren Anteil, Zahlungsnachweis und steuerliche Voraussetzungen vollständig prüfen.", z.Id); ok = false; }
            // A nonzero non-deductible share is allowed only for other interest that targets one
            // of the two correction fields.
            if (z.NichtAbziehbarerAnteil != 0m && !(z.Art == SzZinsart2026.Uebrige && z.KorrekturZielfeldId is "E26_094_264" or "E26_095_262"))
            { Fehler("SzZinskorrektur", "Nicht abziehbare übrige Schuldzinsen benötigen zusätzlich die zutreffende Gewinnkorrektur EÜR94 oder EÜR95. Andere Zinsarten hier ohne nicht abziehbaren Anteil erfassen.", z.Id); ok = false; }
            // The target field must pass IstAnderesZinsziel.
            if (z.Art == SzZinsart2026.AndereBetriebsausgaben && !IstAnderesZinsziel(z.AndereZielfeldId))
            { Fehler("SzZinsziel", "Weitere abziehbare Zinsen benötigen eine passende abziehbare EÜR-Ausgabenkategorie außerhalb der Zeilen 56/57. Steuerbeträge, Pauschalen, GWG-/Herabsetzungsbeträge, Nutzungseinlagen sowie ausdrücklich zinsfreie, berechnete, Davon- und nicht abziehbare Felder sind ausgeschlossen.", z.Id); ok = false; }
            // The special asset financing is allowed only for other business expenses booked to
            // E26_066_172.
            if (z.AnlagefinanzierungAndereZeile && (z.Art != SzZinsart2026.AndereBetriebsausgaben || z.AndereZielfeldId != "E26_066_172"))
            { Fehler("SzAnlagefinanzierung", "Die besondere Anlagefinanzierung in anderer Zeile ist für abziehbare Arbeitszimmerzinsen in EÜR66 vorgesehen; Verwendung und Abziehbarkeit ausdrücklich nachweisen.", z.Id); ok = false; }
            // Interest already included elsewhere is allowed only for other business expenses that
            // carry evidence of where it is included.
            if (z.BereitsInAnderenAusgabenEnthalten && (z.Art != SzZinsart2026.AndereBetriebsausgaben || string.IsNullOrWhiteSpace(z.EnthaltenNachweis)))
            { Fehler("SzZinsEnthaltenNachweis", "Bereits enthaltene Zinsen benötigen eine andere Betriebsausgabenzeile und einen konkreten Nachweis, in welchem dortigen Gesamtbetrag sie enthalten sind. Die Steuer- und Quellenprüfung bleibt erforderlich.", z.Id); ok = false; }
            if (ok)
            {
                decimal aufwand = z.Betrag!.Value;
                switch (z.Art)
                {
                    case SzZinsart2026.Anlagevermoegen: FeldDelta("E26_056_232", aufwand); break;
                    case SzZinsart2026.Uebrige:
                        // The full amount goes to E26_057_234. The non-deductible share goes to
                        // the chosen correction field, and the negative full amount goes to its
                        // paired field. For example, 1,000 with a share of 300 to E26_094_264
                        // gives +1,000, +300 and −1,000 to E26_094_263.
                        FeldDelta("E26_057_234", aufwand);
                        if (z.NichtAbziehbarerAnteil != 0m)
                        {
                            FeldDelta(z.KorrekturZielfeldId!, z.NichtAbziehbarerAnteil);
                            FeldDelta(z.KorrekturZielfeldId == "E26_094_264" ? "E26_094_263" : "E26_095_261", -aufwand);
                        }
                        nichtAbzieh += z.NichtAbziehbarerAnteil; break;
                    case SzZinsart2026.AndereBetriebsausgaben:
                        // Already-included interest is not added to its target again, to avoid
                        // counting it twice. Asset-financing interest is left out of the SZ27
                        // subtraction.
                        if (!z.BereitsInAnderenAusgabenEnthalten) FeldDelta(z.AndereZielfeldId!, aufwand);
                        if (!z.AnlagefinanzierungAndereZeile) anderAbzieh += aufwand; break;
                    case SzZinsart2026.Privat: FeldDelta("", aufwand); break;
                }
                if (z.BereitsInAnderenAusgabenEnthalten) b.AppendLine($"Bereits in {z.AndereZielfeldId} enthalten; kein erneuter Ausgabenansatz. Abgleich: {z.EnthaltenNachweis}");
                b.AppendLine($"Zins {z.Bezeichnung}: {Euro(aufwand)}, Einordnung {z.Art}; nicht abziehbarer Anteil {Euro(z.NichtAbziehbarerAnteil)}{(z.AnlagefinanzierungAndereZeile ? "; begünstigte Arbeitszimmer-Anlagefinanzierung außerhalb EÜR56" : "")}.");
            }
        }
        // This is always written once the early returns are passed, even as zero, and it may be
        // negative. For example, 300 − 200 = 100.
        FeldDelta("SZ26_027_405", nichtAbzieh - anderAbzieh);
        b.AppendLine($"SZ27: {Euro(nichtAbzieh)} bereits nicht abziehbare übrige Zinsen − {Euro(anderAbzieh)} weitere abziehbare übrige Zinsen außerhalb EÜR57 = {Euro(nichtAbzieh - anderAbzieh)}.");
        // Source checks run after both dictionaries exist, so they see only loans and interest
        // cases with unique ids.
        PruefeQuellen(s, darlehen, zinsen, Fehler);
        b.AppendLine("Die laufende Anlage SZ übernimmt EÜR23/76 sowie Entnahmen/Einlagen. Die amtliche Formel begrenzt 6 % der kumulierten Überentnahme auf den kumulierten Entnahmenüberschuss und die berücksichtigungsfähigen Zinsen abzüglich 2.050 EUR; SZ30 wird einmal nach EÜR97 übertragen.");
        // TrimEnd removes the final line break left by AppendLine.
        r.Rechenweg = b.ToString().TrimEnd();
        return r;
    }

    // Aufwand und Erstattung sowie Kapitalauszahlung und Tilgung dürfen im Zähler getrennt werden; ihre ursprünglichen
    // Buchungsquellen bleiben aber strikt nach Darlehens-, Zins- und Kapitalbewegungsart zu belegen.
    private static void PruefeQuellen(SzArbeitsstand2026 s, IReadOnlyDictionary<string, SzDarlehen2026> darlehen, IReadOnlyDictionary<string, SzZins2026> zinsen, Action<string, string, string> fehler)
    {
        // Interest allocations are summed per interest id, and capital allocations per loan and
        // allocation type.
        var zins = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var kapital = new Dictionary<(string, SzQuellenart2026), decimal>();
        foreach (var q in s.Quellenzuordnungen)
        {
            // Only interest allocations may be negative, as refunds, and a zero amount is
            // rejected.
            if (string.IsNullOrWhiteSpace(q.QuellId) || string.IsNullOrWhiteSpace(q.Begruendung) || !Enum.IsDefined(q.Art) || !Geld(q.Betrag, q.Art == SzQuellenart2026.Zins) || q.Betrag == 0m)
            { fehler("SzQuellenbetrag", "Eine Quellenaufteilung benötigt Quellkennung, Begründung und Centbetrag. Kapitalanteile positiv, Zinserstattungen negativ erfassen.", q.QuellId); continue; }
            if (string.IsNullOrWhiteSpace(q.DarlehenId) || !darlehen.ContainsKey(q.DarlehenId))
            { fehler("SzQuellenbezug", "Die Quellenaufteilung benötigt ein eindeutig vorhandenes Darlehen/Konto.", q.QuellId); continue; }
            if (q.Art == SzQuellenart2026.Zins)
            {
                if (string.IsNullOrWhiteSpace(q.ZinsId) || !zinsen.TryGetValue(q.ZinsId, out var z) || z.DarlehenId != q.DarlehenId)
                { fehler("SzQuellenbezug", "Der Zinsanteil benötigt einen vorhandenen Zinsfall desselben Darlehens.", q.QuellId); continue; }
                if (z.BereitsInAnderenAusgabenEnthalten)
                { fehler("SzZinsEnthaltenQuelle", "Bereits in anderen Ausgaben enthaltene Zinsen dürfen die ursprüngliche Zahlungsquelle nicht ersetzen. Den enthaltenen Betrag über seinen Nachweis abgleichen und die Quelle in der bisherigen Ausgabenrechnung belassen.", q.QuellId); continue; }
                // Ein privat veranlasster operativer Zufluss verbleibt in den EÜR-Quellen als Einlage und ist keine Zinserstattung im SZ-Zähler.
                if (z.Art == SzZinsart2026.Privat && q.Betrag < 0m)
                { fehler("SzPrivateZufluesse", "Private Zuflüsse bleiben als Einlagen in den EÜR-Quellen erhalten. Nur die aus Betriebsmitteln gezahlten privaten Zinsen als Entnahme zuordnen; keine Verrechnung mit Rückzahlungen.", q.QuellId); continue; }
                // The Value access relies on Geld having confirmed that Betrag is present.
                zins[q.ZinsId] = zins.GetValueOrDefault(q.ZinsId) + q.Betrag!.Value;
            }
            else if (!string.IsNullOrWhiteSpace(q.ZinsId))
            { fehler("SzQuellenbezug", "Auszahlung und Tilgung gehören zum Darlehen; eine Zinskennung ist nur für den Zinsanteil zulässig.", q.QuellId); continue; }
            else kapital[(q.DarlehenId, q.Art)] = kapital.GetValueOrDefault((q.DarlehenId, q.Art)) + q.Betrag!.Value;
        }
        // The check follows the direction of the interest amount. For an expense of 1,000,
        // allocations of 600 + 500 = 1,100 fail. For a refund of −200, allocations totalling −250
        // fail. A missing amount skips the check, and the dictionary lookup cannot miss because
        // only existing ids were summed.
        foreach (var (id, summe) in zins)
            if (zinsen[id].Betrag is decimal aufwand && (aufwand >= 0m ? summe > aufwand : summe < aufwand))
                fehler("SzQuellenbetrag", "Die zugeordneten Zinsanteile übersteigen den nachgewiesenen Jahresbetrag in dessen Aufwands- bzw. Erstattungsrichtung. Gemischte Fälle gegebenenfalls in belegte Zins- und Erstattungsfälle trennen.", id);
        foreach (var ((id, art), summe) in kapital)
        {
            // Any type other than payout is compared with the repayments. A missing loan total
            // skips the comparison.
            var d = darlehen[id]; var gesamt = art == SzQuellenart2026.Auszahlung ? d.Auszahlungen : d.Tilgungen;
            if (gesamt is not null && summe > gesamt.Value) fehler("SzQuellenbetrag", "Die zugeordneten Kapitalanteile übersteigen Auszahlung bzw. Tilgung im Darlehensabgleich.", id);
        }
    }

    /// <summary>
    /// Exposed as a read-only wrapper, so callers cannot change the list of ten ids.
    /// </summary>
    public static IReadOnlyList<string> VerwalteteFeldIds { get; } = Array.AsReadOnly(new[] {
        "E26_056_232", "E26_057_234", "SZ26_007_151", "SZ26_008_152", "SZ26_009_153", "SZ26_010_154",
        "SZ26_016_315", "SZ26_019_325", "SZ26_022_335", "SZ26_027_405"});

    public static bool IstAnderesZinsziel(string? id)
    {
        var feld = EuerFormularKatalog2026.Felder.FirstOrDefault(f => f.Id == id);
        return feld is { Formular: "E26", Datentyp: "money", IstBerechnet: false, Zeile: >= 29 and <= 72 and not (36 or 37 or 42 or 43 or 56 or 57 or 58 or 59 or 65 or 67 or 70 or 71 or 72) }
            && id is not ("E26_063_164" or "E26_064_165" or "E26_066_162" or "E26_068_168")
            && EuerFormularQuellzuordnung.IstZulaessig(EuerFieldKey.OtherOperatingExpense, feld);
    }

    /// <summary>
    /// True only for a present value with at most two decimal places, and non-negative unless
    /// negativ is set. For example, 12.30 passes, while 12.345 and null fail.
    /// </summary>
    private static bool Geld(decimal? wert, bool negativ = false)
        => wert.HasValue && (negativ || wert.Value >= 0m) && wert.Value == Math.Round(wert.Value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Formats with German grouping and two decimals, for example 1234.5 becomes "1.234,50 EUR".
    /// </summary>
    private static string Euro(decimal betrag) => betrag.ToString("N2", CultureInfo.GetCultureInfo("de-DE")) + " EUR";
}
