using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.EnumExtensions;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Abrechnung;

/// <summary>
/// Bestimmt den Vorbeleg genau einmal: welche Dokumente ohne Eingabe in die
/// Abrechnung greifen und wie eine Rechnung im Beleg ausgewiesen wird
/// ([564]/[566] MEMORY.md, Bug-Tranche 2026-05-22 Z. 5). Vorher stand der Satz
/// „Auftrag/ABS/angenommenes Angebot" zweimal im Editor und einmal im
/// Demo-Assistenten, und der Verlauf schrieb die Rechnungsnummer in die
/// Spalte „Angebotsdatum" – der Beleg zeigte „2026-... (R 31)".
/// </summary>
public static class AbrechnungsVorbelegRegel
{
    /// <summary>Toleranz für Betragsvergleiche (0,005).</summary>
    public const decimal Toleranz = 0.005m;

    /// <summary>Eine Rechnung wird als <c>Teilrechnung</c> ausgewiesen.</summary>
    public static readonly string BelegartRechnung = "Rechnung";

    /// <summary>
    /// <c>true</c> wenn das Dokument als Vorbeleg dienen darf: ein Auftrag, eine
    /// Auftragsbestaetigung oder ein angenommenes/mit Auftrag versehenes Angebot –
    /// jedes wirksam und nicht storniert.
    /// </summary>
    public static bool IstBasisbeleg(Dokument? beleg)
    {
        // A document is rejected if either the cancelled flag is set or its status reads
        // "Storniert". The status check ignores case and surrounding spaces, so a cancelled order
        // never serves as the base even though its type would match below.
        if (beleg == null || beleg.Storniert || IstTyp(beleg, "Storniert", true))
        {
            return false;
        }

        // Orders and order confirmations qualify whatever their status, as long as they are not
        // cancelled.
        if (IstArt(beleg, DokumentArt.Auftrag) || IstArt(beleg, DokumentArt.Auftragsbestaetigung))
        {
            return true;
        }

        // A quote qualifies only with the status text of Angenommen or MitAuftrag. Every other
        // type, including invoices, falls through to false here.
        return IstArt(beleg, DokumentArt.Angebot)
            && (IstTyp(beleg, AngebotStatus.Angenommen.GetDescription(), true)
                || IstTyp(beleg, AngebotStatus.MitAuftrag.GetDescription(), true));
    }

    /// <summary>
    /// Belegart eines Eintrags der Leistungspositionen-Suche
    /// (<see cref="Dokument.DokumentTyp"/>).
    /// </summary>
    public static bool IstArt(Dokument? beleg, DokumentArt art)
        => beleg != null
           && (string.Equals(beleg.DokumentTyp?.Trim(), art.ToString(), StringComparison.OrdinalIgnoreCase)
               || string.Equals(beleg.DokumentTyp?.Trim(), art.GetDescription(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// <c>true</c> wenn eine in diese Abrechnung uebernommene Rechnung als
    /// Teilrechnung ausgewiesen wird. Stornos zaehlen nicht; Stornobelege
    /// erscheinen in der Vorbelegung ohnehin nicht.
    /// </summary>
    public static bool IstTeilrechnung(Dokument? beleg)
        => IstArt(beleg, DokumentArt.Rechnung) && AbrechnungsRechner.IstWirksam(beleg);

    /// <summary>
    /// Die Anrechnung einer Rechnung. Hat die Rechnung einen Berechnungsstand
    /// (<see cref="Dokument.CalculationSnapshot"/>), werden die Steuergruppen je
    /// Satz mit übernommen. Ohne Snapshot bleibt die Ausweisung rein betraglich.
    /// <para>
    /// Die Beträge kommen aus der Tilgungsrechnung: der Bruttobetrag der Rechnung
    /// abzüglich ihrer Korrektur. EIN Ausweg für Rechnung, Beleg und
    /// Rechnungsdetails; kein zweiter Rechenweg neben
    /// <see cref="AbrechnungsRechner"/>.
    /// </para>
    /// </summary>
    public static AbschlagsAnrechnung Anrechnung(Dokument rechnung, AbrechnungsTilgung tilgung)
    {
        if (rechnung == null)
        {
            throw new ArgumentNullException(nameof(rechnung));
        }
        // Je Steuersatz anrechnen ([566] MEMORY.md): der Betrag verteilt sich mit
        // seinem Anteil auf die Steuergruppen des Berechnungsstands. Ohne
        // Steuergruppen bleibt der Betrag ungesplittet.
        decimal korrigiert = AbrechnungsRechner.Runde(rechnung.Brutto - tilgung.Korrektur);
        // A missing snapshot or tax breakdown yields an empty list, and the invoice is then
        // credited as a plain amount with no per-rate groups.
        List<AbschlagsSteuergruppe> stand = GruppenAus(rechnung.CalculationSnapshot);
        // With a credited amount of zero no groups are built, so Gruppen ends up null rather than
        // holding zero-valued rows.
        List<AbschlagsSteuergruppe> gruppen = stand.Count > 0 && korrigiert != 0m
            ? AbrechnungsRechner.Skaliere(stand, korrigiert, 0m)
            : new List<AbschlagsSteuergruppe>();
        AbschlagsSteuergruppe summe = AbrechnungsRechner.Summe(gruppen);

        // Without groups the net amount comes from the invoice's own rate. For example, 119.00
        // gross at 19 % gives 100.00 net. VAT is taken as the remainder, so net plus VAT always
        // equals the gross amount exactly.
        decimal netto = gruppen.Count > 0
            ? summe.Netto
            : rechnung.UstPercent > 0
                ? AbrechnungsRechner.Runde(korrigiert / (1m + rechnung.UstPercent / 100m))
                : korrigiert;
        decimal ust = korrigiert - netto;

        // Erhalten is clamped to between 0 and the corrected gross. With a gross of 500 and 620
        // paid, 500 is credited. A negative corrected gross gives 0.
        return new AbschlagsAnrechnung
        {
            DokumentId = rechnung.ID,
            Nr = rechnung.Nr,
            Datum = rechnung.Datum,
            Belegart = BelegartRechnung,
            Netto = netto,
            Ust = ust,
            Brutto = korrigiert,
            Erhalten = Math.Min(Math.Max(0m, AbrechnungsRechner.Runde(tilgung.Getilgt)), Math.Max(0m, korrigiert)),
            Gruppen = gruppen.Count > 0 ? gruppen : null,
        };
    }

    /// <summary>
    /// Anrechnung einer Rechnung für eine konkrete Prüfung ([640], 2026-06-07):
    /// die Abdeckung ihrer Positionen gegen die Liste entscheidet, was auf die
    /// Schlussrechnung übernommen wird.
    /// <para>
    /// Ohne Abdeckung oder wenn der angerechnete Betrag der ganzen Rechnung
    /// entspricht, gilt die einfache Anrechnung der vollen Rechnung.
    /// </para>
    /// </summary>
    public static AbschlagsAnrechnung Anrechnung(
        Dokument rechnung,
        AbrechnungsTilgung tilgung,
        RechnungsAbdeckung? abdeckung,
        decimal angerechnet)
    {
        if (rechnung == null)
        {
            throw new ArgumentNullException(nameof(rechnung));
        }

        decimal brutto = Gefordert(rechnung, tilgung);
        decimal gegenrechnung = AbrechnungsRechner.Runde(angerechnet);
        // Both values are rounded before the exact comparison. If the full invoice amount is
        // credited, the per-rate path below is skipped and the simple credit applies.
        if (abdeckung == null || gegenrechnung == brutto)
        {
            return Anrechnung(rechnung, tilgung);
        }

        // Mit dem Anteil kommt der Steuersatz: die abgerechnete Position einer
        // Rechnung 19/7 steht zu 19/7 auf der Schlussrechnung, nicht zu 19/19
        // ([566] MEMORY.md). Für Sätze ohne eigenen Faktor gilt der Gesamtfaktor.
        decimal gesamtFaktor = brutto > 0 ? Math.Min(1m, Math.Max(0m, gegenrechnung / brutto)) : 0m;
        // Each tax group is scaled by its own rate factor, or by the overall factor if its rate
        // has none. With a gross of 1000 and 400 credited, the overall factor is 0.4, and a 19 %
        // group with a factor of 0.25 keeps a quarter.
        List<AbschlagsSteuergruppe> stand = GruppenAus(rechnung.CalculationSnapshot)
            .Select(g =>
            {
                decimal f = abdeckung.FaktorFuerSatz(g.UstProzent) ?? gesamtFaktor;
                return new AbschlagsSteuergruppe
                {
                    UstProzent = g.UstProzent,
                    Kategorie = g.Kategorie,
                    Netto = g.Netto * f,
                    Ust = g.Ust * f,
                    Brutto = g.Brutto * f,
                };
            })
            .ToList();
        // This call passes the invoice rate as the third argument, whereas the simple credit
        // passes 0m.
        List<AbschlagsSteuergruppe> gruppen = stand.Count > 0 && gegenrechnung != 0m
            ? AbrechnungsRechner.Skaliere(stand, gegenrechnung, rechnung.UstPercent)
            : new List<AbschlagsSteuergruppe>();
        AbschlagsSteuergruppe summe = AbrechnungsRechner.Summe(gruppen);

        decimal netto = gruppen.Count > 0
            ? summe.Netto
            : rechnung.UstPercent > 0
                ? AbrechnungsRechner.Runde(gegenrechnung / (1m + rechnung.UstPercent / 100m))
                : gegenrechnung;

        // Erhalten wird im Verhältnis des angerechneten Anteils zur vollen
        // Rechnung übernommen.
        decimal erhalten = brutto > 0
            ? AbrechnungsRechner.Runde(Math.Min(Math.Max(0m, tilgung.Getilgt), brutto) * gegenrechnung / brutto)
            : 0m;

        // Erhalten is proportional to the share credited. For example, 600 paid on a gross of 1000
        // with 400 credited gives 240. Any payment above the gross is capped before the share is
        // taken.
        return new AbschlagsAnrechnung
        {
            DokumentId = rechnung.ID,
            Nr = rechnung.Nr,
            Datum = rechnung.Datum,
            Belegart = BelegartRechnung,
            // Die abgerechnete Gesamtsumme dieser Rechnung, nicht ihr Auftragsanteil –
            // getrennte Rechnungen unter einer Sammelnummer werden sonst doppelt
            // abgezogen ([640], 2026-06-07).
            BelegBrutto = brutto,
            Netto = netto,
            Ust = gegenrechnung - netto,
            Brutto = gegenrechnung,
            Erhalten = Math.Min(Math.Max(0m, erhalten), Math.Max(0m, gegenrechnung)),
            Gruppen = gruppen.Count > 0 ? gruppen : null,
        };
    }

    /// <summary>
    /// Landende Summe einer Rechnung – der Betrag, dessen Begleichung sie tilgt,
    /// hier wie sonst immer ein Weg ([253] MEMORY.md).
    /// </summary>
    public static decimal Gefordert(Dokument rechnung, AbrechnungsTilgung tilgung)
        => rechnung == null ? 0m : AbrechnungsRechner.Runde(rechnung.Brutto - tilgung.Korrektur);

    /// <summary>
    /// <c>true</c> wenn nichts mehr offen ist: eine Gesamtsumme als Basis **und**
    /// der abgerechnete Betrag trifft sie ([617]-Folgefunde, 2026-06-07).
    /// Die Parameter nehmen die Werte, nicht das Dokument.
    /// </summary>
    public static bool IstVollBerechnet(decimal gesamtsummeBasis, decimal bereitsAbgerechnet)
        => gesamtsummeBasis > 0 && bereitsAbgerechnet >= gesamtsummeBasis - Toleranz;

    /// <summary>
    /// <c>true</c> wenn bereits abgerechnete Rechnungen die Basis voll
    /// ausschöpfen ([253] Gründe 1–4).
    /// </summary>
    public static bool SperrtDurchRechnungen(decimal gesamtsummeBasis, decimal bereitsAbgerechnet, decimal davonRechnungen)
        => davonRechnungen > Toleranz && IstVollBerechnet(gesamtsummeBasis, bereitsAbgerechnet);

    /// <summary>
    /// Taktschluss-Prüfung: gleicher Stand wie beim Öffnen ([537], A3)? Die
    /// Regel nimmt die Beträge als Wörterbücher je Dokument, nicht den laufenden
    /// Zustand; gleich ist der Stand, wenn dieselben Dokumente mit Beträgen
    /// innerhalb der Toleranz vorliegen.
    /// </summary>
    public static bool GleicherStand(IReadOnlyDictionary<int, decimal> erwartet, IReadOnlyDictionary<int, decimal> jetzt)
    {
        if (erwartet == null)
        {
            throw new ArgumentNullException(nameof(erwartet));
        }
        if (jetzt == null)
        {
            throw new ArgumentNullException(nameof(jetzt));
        }
        // Because the counts match and every expected id must be found, both dictionaries hold the
        // same set of documents. Two empty dictionaries count as the same state.
        if (erwartet.Count != jetzt.Count)
        {
            return false;
        }
        foreach (var (id, betrag) in erwartet)
        {
            // Each document's amount may drift by at most 0.005. A larger difference on any single
            // document means the state has changed.
            if (!jetzt.TryGetValue(id, out var nun) || Math.Abs(nun - betrag) > Toleranz)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// <c>true</c> wenn die Anrechnung als Teilrechnung dargestellt wird – der Beleg
    /// verlangt Teilbetrag oder Teilleistung ([538] MEMORY.md).
    /// </summary>
    public static bool IstTeilrechnung(AbschlagsAnrechnung? anrechnung)
        => string.Equals(anrechnung?.Belegart, BelegartRechnung, StringComparison.OrdinalIgnoreCase);

    /// <summary>Die Steuergruppen aus dem gespeicherten Stand (<c>rechnung.CalculationSnapshot</c>).</summary>
    private static List<AbschlagsSteuergruppe> GruppenAus(InvoiceCalculationSnapshot? stand)
    {
        // A null snapshot, a null breakdown and null entries all drop out, so callers always
        // receive a list that may be empty.
        return (stand?.TaxBreakdown ?? new List<TaxBreakdownItem>())
            .Where(t => t != null)
            .Select(t => new AbschlagsSteuergruppe
            {
                UstProzent = t.TaxRate,
                Kategorie = (int)t.Category,
                Netto = t.TotalNetAmount,
                Ust = t.TotalVatAmount,
                Brutto = t.TotalGrossAmount,
            })
            .ToList();
    }

    /// <summary>
    /// Gleichheit wie im Demo-Assistenten: ohne Berücksichtigung von
    /// Groß-/Kleinschreibung und Rand-Leerzeichen ([165]/[566] MEMORY.md).
    /// </summary>
    private static bool IstTyp(Dokument beleg, string wert, bool nurStatus)
    {
        // Only the field value is trimmed and not the compared text, so callers must pass the text
        // without spaces around it.
        var feld = nurStatus ? beleg.DokumentStatus : beleg.DokumentTyp;
        return string.Equals(feld?.Trim(), wert, StringComparison.OrdinalIgnoreCase);
    }
}
