/*
 * Builds and checks the working state of a cash-basis profit form. A state is either created empty
 * for a period or prefilled from a full-year report, whose events, field sums and findings become
 * source positions. Those positions are hashed, so later edits to them can be detected.
 * Neuberechnen is the central step: it resets every field to its rounded manual value, lets the
 * deduction, AVEÜR and SZ integrations claim positions, adds the remaining mapped positions,
 * evaluates the catalog formulas and collects findings in Hinweise. Erstellen, AusBericht and
 * Deserialisieren all end by recalculating, and Pruefen recalculates a serialized copy so the
 * caller's state stays unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Tax.Euer.Formular;

/// <summary>Katalog, Konfiguration und Validierung des EÜR-Formulars 2026.</summary>
public static class EuerFormular2026
{
    /// <summary>
    /// The report copy, persistence and the position hash all use this one options instance.
    /// QuellHash reserializes with it, so changing these options would change the position hash of
    /// states already saved and flag them as altered. The report hash, by contrast, covers the
    /// stored string itself. IgnoreCycles drops back-references instead of throwing on cyclic
    /// graphs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptionen = new()
    {
        WriteIndented = true,
        ReferenceHandler = ReferenceHandler.IgnoreCycles
    };

    /// <summary>
    /// Fields cover the catalog's money fields plus the single non-money field AV26_047_407, which
    /// is later checked to hold only 1 or 2. Each field starts with just its Id, and the immediate
    /// recalculation fills in computed values and reports what is still missing.
    /// </summary>
    public static EuerFormularStand Erstellen(DateTime von, DateTime bis)
    {
        // Only the date parts are kept, so a time of day on the inputs cannot shift the period
        // check in BasisPruefung.
        var stand = new EuerFormularStand { Von = von.Date, Bis = bis.Date };
        stand.Felder = EuerFormularKatalog2026.Geldfelder.Concat(EuerFormularKatalog2026.Felder.Where(f =>
            f.Id == "AV26_047_407")).Select(f => new EuerFormularFeld { Id = f.Id }).ToList();
        Neuberechnen(stand);
        return stand;
    }

    public static EuerFormularStand AusBericht(EuerReport report)
    {
        if (report == null) throw new ArgumentNullException(nameof(report));
        // A full year means To equals From plus one year minus one day. A report ending one day
        // earlier than that is rejected, as is any longer or shorter span.
        if (report.To.Date != report.From.Date.AddYears(1).AddDays(-1))
            throw new ArgumentException("Die Vorbelegung benötigt einen vollständigen Jahresbericht. Für ein Rumpfjahr bitte ein leeres Formular mit ausdrücklich bestätigtem Zeitraum anlegen.");

        var stand = Erstellen(report.From, report.To);
        // Missing company data becomes empty text, which BasisPruefung then reports as missing
        // header data.
        stand.Kopf.Name = report.Firma?.Name ?? "";
        stand.Kopf.Steuernummer = report.Firma?.Steuernummer ?? "";
        stand.Kopf.Rechtsform = report.Firma?.Rechtsform ?? "";
        // The report is stored as JSON, and its SHA-256 hash is kept alongside so BasisPruefung
        // can detect edits to the stored copy.
        stand.QuellberichtJson = JsonSerializer.Serialize(report, JsonOptionen);
        stand.QuellberichtHash = Hash(stand.QuellberichtJson);
        // Only a report carrying the event journal counts as a complete source; the field-sum
        // fallback leaves the state flagged incomplete.
        stand.QuelleVollstaendig = report.FormularEreignisse != null;
        // Das Quelljournal trägt noch keine vollständige, unveränderliche AVEÜR-Anlagendatenbank.
        // Eigene /AV-Ereignisse gehören ins Quelljournal, nicht als verwaiste Einträge in diese Kopie.
        stand.AnlageAvVollstaendig = false;

        if (report.FormularEreignisse != null)
        {
            var ereignisIndex = 0;
            foreach (var e in report.FormularEreignisse)
            {
                // The deduction clarification is possible only when every hint of the event is one
                // of the three deduction reasons. An event without hints does not qualify.
                var nurAbzugsbefunde = e.Hinweise.Count > 0 && e.Hinweise.All(IstAbzugsbefund);
                for (var i = 0; i < e.Komponenten.Count; i++)
                {
                    var k = e.Komponenten[i];
                    // A blocking or unbalanced event locks each of its components and gets no
                    // target field, so every such position must be cleared and assigned by hand.
                    var gesperrt = e.Pruefstatus == EuerPruefstatus.Sperrend || !e.IstAusgeglichen;
                    // The Id combines event index, source id, assignment id and component index.
                    // For example, the third component of the first event with source 7 and
                    // assignment 2 becomes E0:Q7:Z2:K2. The event index keeps Ids distinct when
                    // two events share source and assignment.
                    stand.Quellpositionen.Add(new EuerFormularQuellposition
                    {
                        Id = $"E{ereignisIndex}:Q{e.QuelleId}:Z{e.ZuordnungId}:K{i}",
                        Text = e.Text,
                        FeldOriginal = EuerFeldbezeichnung.Text(k.Feld),
                        Betrag = k.Betrag,
                        SemantischesFeld = k.Feld,
                        Gewinnwirksam = k.Gewinnwirksam,
                        Gesperrt = gesperrt,
                        AbzugKannSperreKlaeren = nurAbzugsbefunde && e.IstAusgeglichen,
                        Befund = string.Join(", ", e.Hinweise),
                        ZielfeldId = gesperrt ? null : Zuordnung(k.Feld, k.KleinunternehmerUmsatz),
                        KeineFormularposition = IstNeutral(k.Feld)
                    });
                }
                ereignisIndex++;
            }
        }
        // Vor dem strukturierten Ereignisjournal bestehende Jahresberichte besitzen nur verdichtete
        // Feldsummen. Sie werden, keine Einzelpositionen, deshalb als pauschale
        // Quellpositionen vorbefüllt. Spätere Berichte enthalten das vollständige Ereignisjournal.
        else if (report.Feldsummen != null)
        {
            // Field-sum rows are never locked. They pass false as the small-business flag, so
            // tax-free revenue sums get no automatic target.
            var feldIndex = 0;
            foreach (var summe in report.Feldsummen.Zeilen)
                stand.Quellpositionen.Add(new EuerFormularQuellposition
                {
                    Id = "Feld:" + feldIndex++, Text = summe.Name, FeldOriginal = summe.Name,
                    Betrag = summe.Betrag, SemantischesFeld = summe.Feld,
                    Gewinnwirksam = summe.Gewinnwirksam,
                    ZielfeldId = Zuordnung(summe.Feld, false),
                    KeineFormularposition = IstNeutral(summe.Feld)
                });
        }

        // Each unassigned report finding becomes a position without an amount, numbered Befund:0,
        // Befund:1 and so on. Neuberechnen relies on this prefix to show unlocked findings as
        // non-blocking hints.
        var befundIndex = 0;
        foreach (var h in report.NichtZugeordnet)
        {
            // A blocking finding that its event already locks does not lock a second time; its
            // text then notes that it is covered at the event source.
            var sperrt = BerichtsbefundSperrt(h, report.Ergebnis.Status);
            var bereitsEnthalten = IstImQuellereignisBeruecksichtigt(h, report, sperrt);
            // The label shows the number of cases when Anzahl is set. Otherwise it shows document
            // number and id when either is non-zero, and otherwise the whole report.
            var objekt = h.Anzahl != 0 ? $"{h.Anzahl} Fälle"
                : h.BelegId != 0 || h.BelegNr != 0 ? $"Beleg {h.BelegNr} (ID {h.BelegId})" : "Bericht";
            stand.Quellpositionen.Add(new EuerFormularQuellposition
            {
                Id = "Befund:" + befundIndex++,
                Text = $"{objekt}: {h.Grund}",
                Befund = h.Grund + " " + h.Zusatz + (bereitsEnthalten ? " (bereits bei der Ereignisquelle berücksichtigt)" : ""),
                Gesperrt = sperrt && !bereitsEnthalten,
                KeineFormularposition = true
            });
        }

        // Ohne ermittelten Gewinn wird der Quellbericht gesperrt, sofern nicht bereits eine
        // andere Quellposition sperrt.
        if (report.Ergebnis.Gewinn == null && !stand.Quellpositionen.Any(q => q.Gesperrt))
            stand.Quellpositionen.Add(new EuerFormularQuellposition
            {
                Id = "BerichtSperre", Text = "Der Quellbericht weist keinen ermittelten Gewinn aus.",
                Befund = "Quellbericht gesperrt; konkrete Ursache anhand des gespeicherten Berichts klären.", Gesperrt = true
            });
        // The position hash is taken after all positions exist and before the first recalculation.
        // Its projection leaves out Geklaert, Klaerung and ZielfeldId, so a user can clear and
        // assign positions without invalidating it.
        stand.QuellpositionenHash = QuellHash(stand);
        Neuberechnen(stand);
        return stand;
    }

    /// <summary>Erkennt Berichtsbefunde, die bereits als Komponenten oder Einzelhinweis im Ereignisjournal enthalten sind.</summary>
    private static bool IstImQuellereignisBeruecksichtigt(EuerHinweis h, EuerReport report, bool sperrend)
    {
        // Only findings pointing to an existing event index can be covered. A missing journal or
        // an out-of-range index returns false.
        if (!h.FormularEreignisIndex.HasValue || report.FormularEreignisse == null) return false;
        var index = h.FormularEreignisIndex.Value;
        if (index < 0 || index >= report.FormularEreignisse.Count) return false;
        var e = report.FormularEreignisse[index];
        // A match needs a single finding for the same source id and document number as an event
        // that has components. Either the event lists the same reason, or the reason is unbalanced
        // components on an unbalanced event. A blocking finding also needs the event itself to be
        // blocking or unbalanced, because only then are that event's positions already locked.
        return h.Anzahl == 0 && h.BelegId == e.QuelleId && h.BelegNr == e.Nummer && e.Komponenten.Count > 0 &&
               (e.Hinweise.Contains(h.Grund) || (h.Grund == EuerHinweisGrund.KomponentenGehenNichtAuf && !e.IstAusgeglichen)) &&
               (!sperrend || e.Pruefstatus == EuerPruefstatus.Sperrend || !e.IstAusgeglichen);
    }

    private static bool BerichtsbefundSperrt(EuerHinweis h, EuerPruefstatus berichtsstatus)
    {
        // A stored check status always decides, so a finding saved as non-blocking stays
        // non-blocking even when its reason appears in the list below.
        if (h.Pruefstatus.HasValue)
            return h.Pruefstatus == EuerPruefstatus.Sperrend;
        // Ohne gespeicherten Prüfstatus entscheidet der Grund; unbekannte Gründe sperren nur bei
        // einem insgesamt sperrenden Bericht.
        return EuerTaxEventFactory.SperrtDieZahl(h.Grund) || h.Grund is
            EuerHinweisGrund.BezahltOhneZahlungsdatum or EuerHinweisGrund.ZahlungOhneForderung or
            EuerHinweisGrund.SteuerstatusUnbekannt or EuerHinweisGrund.KomponentenGehenNichtAuf or
            EuerHinweisGrund.AnlagegutUeberNeutralisiert or EuerHinweisGrund.SammelpostenJahreswahlWidersprochen or
            EuerHinweisGrund.SammelpostenAusserhalbDesBandes or EuerHinweisGrund.FeststellungRegeldrift or
            EuerHinweisGrund.FeststellungBestandsdriftOhneStorno or EuerHinweisGrund.FeststellungRahmenWeichtAb ||
            (!Enum.IsDefined(h.Grund) && berichtsstatus == EuerPruefstatus.Sperrend);
    }

    /// <summary>
    /// These three deduction reasons are the only ones that set AbzugKannSperreKlaeren on an
    /// event's positions.
    /// </summary>
    private static bool IstAbzugsbefund(EuerHinweisGrund h) =>
        h == EuerHinweisGrund.AbzugsbeschraenkungNichtGerechnet ||
        h == EuerHinweisGrund.NichtAbziehbareAusgabeNichtNeutralisiert ||
        h == EuerHinweisGrund.GeschenkegrenzeNichtPruefbar;

    /// <summary>
    /// Neutral transfers and asset acquisitions create no form entry by themselves. Neuberechnen
    /// skips such positions unless they are locked or given a target.
    /// </summary>
    private static bool IstNeutral(EuerFieldKey f) =>
        f is EuerFieldKey.NeutralTransfer or EuerFieldKey.AssetAcquisition;

    /// <summary>
    /// Returns the form field Id for a semantic field, or null when there is no automatic target.
    /// Tax-free revenue maps only for small-business revenue. Both private asset fields share one
    /// target, so their amounts add up there.
    /// </summary>
    private static string? Zuordnung(EuerFieldKey f, bool klein) => f switch
    {
        EuerFieldKey.OperatingRevenueTaxable => "E26_015_112",
        EuerFieldKey.OperatingRevenueTaxFree when klein => "E26_012_111",
        EuerFieldKey.ReceivedVat => "E26_017_140",
        EuerFieldKey.PrivateAssetUseIncome => "E26_021_108",
        EuerFieldKey.PrivateVehicleUseIncome => "E26_020_106",
        EuerFieldKey.PrivateAssetDepreciation => "E26_061_183",
        EuerFieldKey.PrivateAssetOperatingExpense => "E26_061_183",
        EuerFieldKey.PrivateVehicleUseExpense => "E26_072_147",
        EuerFieldKey.VatRefund => "E26_018_141",
        EuerFieldKey.AssetDisposalProceeds => "E26_019_102",
        EuerFieldKey.GoodsAndMaterials => "E26_029_100",
        EuerFieldKey.PurchasedServices => "E26_030_110",
        EuerFieldKey.DeductibleInputVat => "E26_058_185",
        EuerFieldKey.VatPayments => "E26_059_186",
        EuerFieldKey.PrivateWithdrawal => "E26_107_122",
        EuerFieldKey.PrivateContribution => "E26_108_123",
        _ => null
    };

    /// <summary>
    /// The order matters. Field values are reset, the integrations claim sources, the remaining
    /// positions are added, formulas are evaluated, and the cross checks then read the final
    /// values.
    /// </summary>
    public static void Neuberechnen(EuerFormularStand s)
    {
        if (s == null) throw new ArgumentNullException(nameof(s));
        // Findings are rebuilt on every run, so a finding a caller added before recalculating is
        // discarded.
        s.Hinweise = new List<EuerFormularHinweis>();
        var definitionen = EuerFormularKatalog2026.Felder.ToDictionary(f => f.Id);
        var felder = new Dictionary<string, EuerFormularFeld>(StringComparer.Ordinal);
        foreach (var f in s.Felder)
        {
            // A field whose Id is not in the catalog, or that appears a second time, is reported
            // and kept out of the lookup, so no later step adds to or computes it. The first copy
            // of a duplicate is still used.
            if (!definitionen.TryGetValue(f.Id, out var def) || !felder.TryAdd(f.Id, f))
                Melde(s, "Feldstruktur", "Unbekanntes oder mehrfaches Formularfeld: " + f.Id, true);
            else
            {
                // Computed fields start empty, and input fields start from their rounded manual
                // value or empty. Each run therefore starts from the manual values instead of
                // adding to earlier results.
                f.Betrag = def.IstBerechnet ? null : f.Manuell.HasValue
                    ? Rund(f.Manuell.Value)
                    : null;
                if (def.IstBerechnet && f.Manuell.HasValue)
                    Melde(s, "Rechenfeld", "Ein amtliches Rechenfeld darf nicht manuell überschrieben werden: " + f.Id, true);
                if (f.Manuell.HasValue && string.IsNullOrWhiteSpace(f.Begruendung))
                    Melde(s, "ManuellBegruendung", "Die manuelle Ergänzung benötigt eine Begründung: " + f.Id, true);
                // The value is compared with its own rounding. For example, 10.005 rounds to 10.01
                // and is reported, while the rounded amount is still used.
                if (f.Manuell.HasValue && f.Manuell.Value != Rund(f.Manuell.Value))
                    Melde(s, "Cent", "Beträge dürfen höchstens zwei Dezimalstellen enthalten: " + f.Id, true);
            }
        }
        // Every catalog money field absent from the state blocks.
        foreach (var def in EuerFormularKatalog2026.Geldfelder)
            if (!felder.ContainsKey(def.Id)) Melde(s, "FeldFehlt", "Amtliches Feld fehlt: " + def.Id, true);

        // Each integration gets Addiere as its callback and returns the Ids of the positions it
        // booked. The set grows after each step and is handed to the later ones, and the loop
        // below skips every Id in it.
        var verwendeteQuellen = EuerAbzugsrechner2026.Anwenden(s,
            (id, b) => Addiere(felder, id, b));
        verwendeteQuellen.UnionWith(AveuerFormularIntegration2026.Anwenden(s,
            (id, b) => Addiere(felder, id, b), verwendeteQuellen));
        verwendeteQuellen.UnionWith(SzFormularIntegration2026.Anwenden(s,
            (id, b) => Addiere(felder, id, b), verwendeteQuellen));
        foreach (var q in s.Quellpositionen)
        {
            if (verwendeteQuellen.Contains(q.Id))
                continue;
            // A locked position passes only when it is cleared, has a non-empty clarification and
            // has either a target field or a zero amount. Otherwise it blocks and is not added.
            if (q.Gesperrt && (!q.Geklaert || string.IsNullOrWhiteSpace(q.Klaerung) ||
                (string.IsNullOrWhiteSpace(q.ZielfeldId) && q.Betrag != 0m)))
            {
                Melde(s, "QuelleGesperrt", q.Text + ": " + q.Befund, true, q.Id);
                continue;
            }
            // Unlocked report findings appear as non-blocking hints. Having no amount and no
            // target, they are then skipped by the next check.
            if (q.Id.StartsWith("Befund:", StringComparison.Ordinal) && !q.Gesperrt)
                Melde(s, "QuellberichtHinweis", q.Text + ": " + q.Befund, false, q.Id);
            // An unlocked, unassigned position marked as no form entry is skipped. A locked one
            // that was cleared falls through to the zero-amount check.
            if (q.KeineFormularposition && !q.Gesperrt && string.IsNullOrWhiteSpace(q.ZielfeldId))
                continue;
            if (q.Betrag == 0m && q.Geklaert && !string.IsNullOrWhiteSpace(q.Klaerung))
                continue;
            // Remaining positions need a target that exists in the state and that
            // EuerFormularQuellzuordnung accepts for the semantic field. Only then is the amount
            // added, turned into the field's direction.
            if (string.IsNullOrWhiteSpace(q.ZielfeldId))
                Melde(s, "ZuordnungOffen", "Amtliche Kategorie ausdrücklich zuordnen: " + q.Text, true, q.Id);
            else if (!felder.TryGetValue(q.ZielfeldId, out var ziel) || !EuerFormularQuellzuordnung.IstZulaessig(q.SemantischesFeld, ziel.Definition))
                Melde(s, "ZuordnungUngueltig",
                    "Die Quelle benötigt eine passende Einnahmen-/Ausgabenkategorie bzw. passende AVEÜR-AfA-, Abgangs- oder Zugangskategorie. " +
                    "Bestands-, Davon- und Korrekturwerte bitte begründet manuell erfassen: " + q.ZielfeldId, true, q.Id);
            else
                Addiere(felder, q.ZielfeldId, EuerFormularQuellzuordnung.InFormularrichtung(q.Betrag, ziel.Definition));
        }
        // SZ profit corrections are added after the sources and before the threshold below reads
        // its two interest fields.
        SzFormularIntegration2026.ErgaenzeGewinnkorrekturen(s, felder);
        var uebrigeSchuldzinsen = felder.GetValueOrDefault("E26_057_234")?.Betrag ?? 0m;
        var zinsenBeginn = felder.GetValueOrDefault("SZ26_027_405")?.Betrag ?? 0m;
        // SZ is active when it is chosen, when an SZ calculation exists, or when E26_057_234 minus
        // SZ26_027_405 exceeds 2050. For example, 3000 minus 500 gives 2500, so SZ becomes active
        // and blocks until the annex is attached.
        var sz = s.AnlageSzBeifuegen || s.Sz != null ||
            uebrigeSchuldzinsen - zinsenBeginn > 2050m;
        if (sz && !s.AnlageSzBeifuegen)
            Melde(s, "SzErforderlich", "Maßgebliche übrige Schuldzinsen nach Korrekturen über 2.050 EUR bzw. aktivierte Jahresberechnung: Anlage SZ beifügen und vollständig prüfen.", true);
        // Ausgefüllte SZ-Werte wären sonst unsichtbare Rechenfelder. Eine bewusst ausgeschlossene
        // Anlage nimmt weder Zeile 64 noch SZ-Rechenwerte in den Ausdruck auf.
        if (sz && !s.AnlageSzVollstaendig)
            Melde(s, "SzUnvollstaendig", "Anlage SZ benötigt vollständige Entnahmen, Einlagen, Vorjahreswerte und Korrekturen (einschließlich Zeilen 7–10 und 27).", true);
        // fertig memoizes finished computed fields, and besucht holds the fields on the current
        // evaluation path.
        var fertig = new HashSet<string>();
        var besucht = new HashSet<string>();
        decimal? Berechne(string id)
        {
            if (!felder.TryGetValue(id, out var f)) return null;
            if (!f.IstBerechnet) return f.Betrag;
            if (fertig.Contains(id)) return f.Betrag;
            // Re-entering a field that is still on the path means the catalog formulas form a
            // cycle.
            if (!besucht.Add(id)) throw new InvalidDataException("Zyklische Katalogformel.");
            var def = f.Definition;
            if (id == "E26_099_TRANSFER")
                f.Betrag = null;
            else if (def.Formular == "SZ26" && !sz)
                f.Betrag = null;
            else if (s.Kopf.Koerperschaft && def.Formular == "E26" && def.Zeile >= 77 && def.Zeile <= 99)
                f.Betrag = null;
            else
            {
                // The formula resolves its references by calling Berechne, so dependencies are
                // computed depth-first whatever the key order.
                var rechner = new EuerFormel(def.Formel ?? throw new InvalidDataException("Rechenfeld ohne Formel."), Berechne);
                var wert = rechner.Auswerten();
                // A formula with no value yields an empty field. SZ fields while SZ is active are
                // the exception and keep the evaluated result.
                f.Betrag = rechner.HatWert || def.Formular == "SZ26" && sz ? wert : null;
            }
            besucht.Remove(id);
            fertig.Add(id);
            return f.Betrag;
        }
        // Every field is visited, but memoization evaluates each computed field once.
        foreach (var id in felder.Keys) Berechne(id);

        // Elektrokennzeichnung: nur leer, 1 oder 2.
        if (felder.TryGetValue("AV26_047_407", out var elektroFeld)
            && elektroFeld.Betrag.HasValue && elektroFeld.Betrag is not (1m or 2m))
            Melde(s, "ElektroKfz", "Elektro-/Hybridangabe: 1, 2 oder leer eintragen.", true);

        // Missing fields count as zero in the checks below. The depreciation in AV26_031_214 must
        // not exceed the sum of both line-66 fields.
        var arbeitszimmerAfa = felder.GetValueOrDefault("AV26_031_214")?.Betrag ?? 0m;
        if (arbeitszimmerAfa != 0m &&
            (felder.GetValueOrDefault("E26_066_162")?.Betrag ?? 0m) +
            (felder.GetValueOrDefault("E26_066_172")?.Betrag ?? 0m) <
            (felder.GetValueOrDefault("AV26_031_214")?.Betrag ?? 0m))
            Melde(s, "ArbeitszimmerAfa", "Die Arbeitszimmer-AfA muss in den Aufwendungen der EÜR-Zeile 66 enthalten sein und nach Abziehbarkeit eingeordnet werden.", true);
        // AVEÜR-Umlaufvermögensabgänge gehören in die Warenkosten (EÜR 29).
        var avUmlaufvermoegenAbgang = felder.GetValueOrDefault("AV26_095_605")?.Betrag ?? 0m;
        // For example, AVEÜR disposals of 500 against goods costs of 400 block.
        if (avUmlaufvermoegenAbgang != 0m &&
            (felder.GetValueOrDefault("E26_029_100")?.Betrag ?? 0m) < avUmlaufvermoegenAbgang)
            Melde(s, "Umlaufvermoegen", "Die AVEÜR-Abgänge des Umlaufvermögens müssen in den Warenkosten (EÜR-Zeile 29) enthalten sein.", true);
        // When a flat yearly home-office case has a deductible amount set, the depreciation is
        // compared with E26_066_162 alone.
        if (s.Abzugsfaelle.Any(a => a.Art == EuerAbzugsart2026.ArbeitszimmerJahrespauschale && a.Abziehbar.HasValue) &&
            (felder.GetValueOrDefault("AV26_031_214")?.Betrag ?? 0m) >
            (felder.GetValueOrDefault("E26_066_162")?.Betrag ?? 0m))
            Melde(s, "ArbeitszimmerAfaPauschale", "Bei Wahl der Arbeitszimmer-Jahrespauschale gehört die tatsächliche Arbeitszimmer-AfA in die nicht abziehbaren Aufwendungen der EÜR-Zeile 66. Die Pauschale ersetzt diesen Ausweis nicht.", true);
        // Die Gesamtsummen der Entnahmen und Einlagen dürfen nicht negativ sein; die Einzelhöhe
        // wird absichtlich nicht geschätzt.
        foreach (var id in new[] { "E26_107_122", "E26_108_123", "SZ26_019_325", "SZ26_022_335" })
            if ((felder.GetValueOrDefault(id)?.Betrag ?? 0m) < 0m)
                Melde(s, "EntnahmenEinlagenNegativ", "Die Gesamtsumme der Entnahmen bzw. Einlagen darf nicht negativ sein: " + id + ". Gegenläufige private Zahlungen getrennt als Einlagen bzw. Entnahmen erfassen; vorhandene Quellen und Ergänzungen abgleichen.", true);
        // Die Nutzungseinlage ist ebenfalls in EÜR-Zeile 108 abzubilden. Andere Einlagen können
        // denselben Sachverhalt enthalten; daher kein automatisches Doppelung-/Fehlerurteil.
        var privateFahrzeugAfa = felder.GetValueOrDefault("E26_072_147")?.Betrag ?? 0m;
        // Only a positive line-72 amount is checked. With 300 there and 200 in E26_108_123 the
        // finding blocks; at 300 or more only a reminder is added.
        if (privateFahrzeugAfa > 0m)
        {
            var einlagen = felder.GetValueOrDefault("E26_108_123")?.Betrag ?? 0m;
            if (einlagen < privateFahrzeugAfa)
                Melde(s, "NutzungseinlageFehlt", $"Die Fahrtkosten für private Fahrzeuge aus EÜR 72 ({privateFahrzeugAfa:N2} EUR) gehören als Nutzungseinlage auch in EÜR 108. Dort sind erst {einlagen:N2} EUR erfasst. Den fehlenden Anteil mit den vorhandenen Einlagen abgleichen; bereits enthaltene Beträge nicht nochmals hinzufügen.", true);
            else
                Melde(s, "NutzungseinlagePruefen", $"Prüfen, dass die Nutzungseinlage aus EÜR 72 ({privateFahrzeugAfa:N2} EUR) tatsächlich in EÜR 108 enthalten ist. Andere Geldeinlagen ersetzen diesen Anteil nicht. Es erfolgt keine automatische Hinzurechnung; bereits enthaltene Beträge nicht nochmals hinzufügen.", false);
        }
        // The profit is E26_098_219 after all formulas. It stays null when that formula has no
        // value or the field is missing.
        var nachRueckvergutung = felder.GetValueOrDefault("E26_098_219")?.Betrag;
        s.Gewinn = nachRueckvergutung;
        BasisPruefung(s);
    }

    /// <summary>
    /// Checks that do not depend on amounts run last, so their findings follow the calculation
    /// findings.
    /// </summary>
    private static void BasisPruefung(EuerFormularStand s)
    {
        // The form year must match, the start must lie in it, and the end must be neither before
        // the start nor later than one year minus one day after it.
        if (s.SchemaVersion != 1 || s.Jahr != 2026 || s.Von.Year != 2026 || s.Bis < s.Von || s.Bis > s.Von.AddYears(1).AddDays(-1))
            Melde(s, "Zeitraum", "Geprüft ist ausschließlich der Formularjahrgang 2026; Beginn 2026 und höchstens zwölf Monate.", true);
        if (!s.QuelleVollstaendig)
            Melde(s, "QuelleUnvollstaendig", "Vollständigkeit der Jahresquelle bzw. ausdrücklich erfassten Jahresangaben ist noch nicht bestätigt.", true);
        if (!s.AnlageAvBeifuegen || !s.AnlageAvVollstaendig)
            Melde(s, "AvUnvollstaendig", "Die AVEÜR ist Bestandteil der EÜR. Anlagenbestände, Gruppenzuordnung und Überträge vollständig prüfen, auch bei leerem Anlagenbestand.", true);
        if (s.Kopf.Koerperschaft || s.Kopf.Betriebsinhaber == 3 || !UnterstuetzteRechtsform(s.Kopf.Rechtsform))
            Melde(s, "SonderRechtsform", "Für Körperschaften bzw. Mitunternehmerschaften sind zusätzliche Gewinnermittlungsanlagen erforderlich; dieser Ausgabegang unterstützt Einzelunternehmen.", true);
        if (s.Kopf.Einkunftsart == 1 || s.Felder.Any(f =>
            new[] { "E26_025_TRANSFER", "E26_026_TRANSFER", "E26_027_TRANSFER" }.Contains(f.Id) && f.Betrag.HasValue))
            Melde(s, "LandForst", "Land-/forstwirtschaftliche Sonderanlagen sind in diesem Ausgabegang nicht enthalten.", true);
        if (string.IsNullOrWhiteSpace(s.Kopf.Name) || string.IsNullOrWhiteSpace(s.Kopf.Betriebsart) || string.IsNullOrWhiteSpace(s.Kopf.Rechtsform))
            Melde(s, "Kopf", "Name, Betriebsart und Rechtsform angeben.", true);
        if (string.IsNullOrWhiteSpace(s.Kopf.Steuernummer))
            Melde(s, "Steuernummer", "Betriebssteuernummer angeben.", true);
        if (s.Kopf.Einkunftsart is not (1 or 2 or 3) ||
            s.Kopf.Betriebsinhaber is not (1 or 2 or 3) ||
            s.Kopf.BetriebBeendet is not (null or 1 or 2) ||
            s.Kopf.GrundstueckeEntnommen is not (1 or 2))
            Melde(s, "Kopfauswahl", "Einkunftsart, Betriebsinhaber, Betriebsbeendigung und Grundstücksentnahme ausdrücklich auswählen.", true);
        // A state with a stored report copy must carry both hashes. An empty copy, as from
        // Erstellen, skips both report checks.
        if (s.QuellberichtJson.Length > 0 &&
            (s.QuellberichtHash.Length == 0 || s.QuellpositionenHash.Length == 0))
            Melde(s, "QuellHashFehlt", "Der Berichtskopie fehlen die erforderlichen Prüfabdrücke.", true);
        if (s.QuellberichtJson.Length > 0 && Hash(s.QuellberichtJson) != s.QuellberichtHash)
            Melde(s, "QuellHash", "Die gespeicherte Berichtskopie stimmt nicht mit ihrem Prüfabdruck überein.", true);
        // Recomputing the position hash detects changed hashed fields and added, removed or
        // reordered positions, because the projection is serialized in list order.
        if (s.QuellpositionenHash.Length > 0 && QuellHash(s) != s.QuellpositionenHash)
            Melde(s, "QuellenGeaendert", "Unveränderliche Quellpositionen wurden verändert. Einen neuen Formularstand aus dem Bericht erstellen.", true);
        // Ids are grouped by ordinal string equality.
        if (s.Quellpositionen.GroupBy(q => q.Id).Any(g => g.Count() > 1))
            Melde(s, "DoppelteQuelle", "Eine Quellposition ist mehrfach vorhanden.", true);
    }

    /// <summary>Prüft ohne Veränderung des aktuellen Stands und liefert alle Hinweise.</summary>
    public static IReadOnlyList<EuerFormularHinweis> Pruefen(EuerFormularStand s, bool fuerAusgabe = false)
    {
        // The copy goes through the same serializer round trip used for storage, so recalculation
        // cannot touch the caller's fields, positions or findings.
        var kopie = JsonSerializer.Deserialize<EuerFormularStand>(Serialisieren(s), JsonOptionen)
            ?? throw new InvalidDataException("Leerer Formularstand.");
        Neuberechnen(kopie);
        if (fuerAusgabe && !s.AngabenGeprueft)
            Melde(kopie, "NichtGeprueft", "Vor der PDF-Ausgabe müssen die Angaben geprüft und bestätigt sein.", true);
        // Each stored field amount is compared with the recalculated copy. Any difference means
        // the caller has not recalculated and saved after a change.
        if (fuerAusgabe && s.Felder.Any(f => kopie.Felder.FirstOrDefault(k => k.Id == f.Id)?.Betrag != f.Betrag))
            Melde(kopie, "NichtAktuell", "Die gespeicherten Rechenwerte sind nicht aktuell. Neu berechnen, prüfen und speichern.", true);
        // Außerhalb der Land- und Forstwirtschaft muss der Zeitraum innerhalb 2026 enden.
        if (fuerAusgabe && s.Kopf.Einkunftsart != 1 && s.Bis.Year != 2026)
            Melde(kopie, "AbweichendesWirtschaftsjahr", "Der unterstützte Einzelunternehmer-Ausgabegang verlangt ein Kalender- oder Rumpfjahr innerhalb 2026 (§ 4a EStG).", true);
        // Only the copy's findings are returned; s.Hinweise keeps its previous content.
        return kopie.Hinweise;
    }

    public static string Serialisieren(EuerFormularStand s) => JsonSerializer.Serialize(s, JsonOptionen);

    /// <summary>
    /// Missing lists or null entries throw instead of being repaired, so a damaged state is never
    /// opened.
    /// </summary>
    public static EuerFormularStand Deserialisieren(string json)
    {
        var stand = JsonSerializer.Deserialize<EuerFormularStand>(json, JsonOptionen)
            ?? throw new InvalidDataException("Leerer Formularstand.");
        if (stand.SchemaVersion != 1 || stand.Felder == null || stand.Quellpositionen == null || stand.Abzugsfaelle == null || stand.Kopf == null)
            throw new InvalidDataException("Unbekannter oder beschädigter Formularstand.");
        if (stand.Sz is { } szStand && (szStand.Vorjahre == null || szStand.Darlehen == null || szStand.Zinsen == null || szStand.Quellenzuordnungen == null ||
            szStand.Vorjahre.Any(j => j == null) || szStand.Darlehen.Any(d => d == null) || szStand.Zinsen.Any(z => z == null) ||
            szStand.Quellenzuordnungen.Any(q => q == null)))
            throw new InvalidDataException("Die gespeicherten SZ-Jahres-, Darlehens-, Zins- oder Quellenlisten sind beschädigt. Der Arbeitsstand wurde nicht geöffnet.");
        // Gespeicherte Rechenwerte werden neu berechnet; weichen sie ab, muss der Stand erneut
        // geprüft werden.
        var alte = stand.Felder.Select(f => (f.Id, f.Betrag)).ToList();
        // The field amounts and deduction results are taken before recalculating, so they can be
        // compared with the fresh values afterwards.
        var alteAbzugsfaelle = stand.Abzugsfaelle.Select(a => (a.Id, a.Abziehbar, a.NichtAbziehbar, a.Rechenweg)).ToList();
        Neuberechnen(stand);
        // A change is flagged when a field amount differs, or when a stored deduction case is
        // missing or has a different deductible amount, non-deductible amount or calculation text.
        if (alte.Any(v => stand.Felder.FirstOrDefault(f => f.Id == v.Id)?.Betrag != v.Betrag) ||
            alteAbzugsfaelle.Any(v =>
            {
                var a = stand.Abzugsfaelle.FirstOrDefault(fall => fall.Id == v.Id);
                return a == null || a.Abziehbar != v.Abziehbar || a.NichtAbziehbar != v.NichtAbziehbar || a.Rechenweg != v.Rechenweg;
            }))
        {
            // The confirmation is withdrawn and the finding is added after recalculating, so it
            // stays in Hinweise until the next Neuberechnen clears the list.
            stand.AngabenGeprueft = false;
            Melde(stand, "NichtAktuell", "Berechnungen des gespeicherten Stands haben sich geändert. Erneut prüfen und speichern.", true);
        }
        return stand;
    }

    /// <summary>
    /// The text is trimmed and compared case-insensitively with the listed sole-proprietor
    /// spellings. Any other value, including empty text, triggers SonderRechtsform.
    /// </summary>
    private static bool UnterstuetzteRechtsform(string text) =>
        new[] { "Einzelunternehmen", "Einzelunternehmer", "Einzelunternehmerin", "e.K.", "e.K", "e. K.", "e.Kfm.", "e.Kfr.", "eingetragener Kaufmann", "eingetragene Kauffrau", "Freiberufler", "Freiberuflerin" }
            .Contains(text.Trim(), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// quelle ties a finding to a source position Id; empty text means the finding concerns the
    /// whole state.
    /// </summary>
    internal static void Melde(EuerFormularStand s, string code, string text, bool sperrend, string quelle = "") =>
        s.Hinweise.Add(new EuerFormularHinweis { Code = code, Text = text, Sperrend = sperrend, QuellId = quelle });
    /// <summary>
    /// Rounds to two decimals with midpoints away from zero: 0.125 becomes 0.13 and -0.125 becomes
    /// -0.13.
    /// </summary>
    internal static decimal Rund(decimal wert) => decimal.Round(wert, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Unknown Ids are ignored. An empty field counts as zero and becomes non-empty after any
    /// addition, even of zero, and the sum is rounded each time.
    /// </summary>
    internal static void Addiere(Dictionary<string, EuerFormularFeld> felder, string id, decimal wert)
    {
        if (felder.TryGetValue(id, out var f)) f.Betrag = Rund((f.Betrag ?? 0m) + wert);
    }
    /// <summary>
    /// SHA-256 over the UTF-8 bytes gives 64 lowercase hex characters, compared as plain strings.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>Prüfabdruck der unveränderlichen Quelle inkl. Zuordnungen; manuelle Nachberechnung ist erlaubt.</summary>
    private static string QuellHash(EuerFormularStand s) => Hash(JsonSerializer.Serialize(
        s.Quellpositionen.Select(q => new
        {
            q.Id, q.Text, q.FeldOriginal, q.Befund, q.Betrag, q.SemantischesFeld,
            q.Gewinnwirksam, q.Gesperrt, q.AbzugKannSperreKlaeren, q.KeineFormularposition
        }), JsonOptionen));
}
