using BribeRio.SharedModels.Forderungsanalyse;

namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>
/// Die mehrstufige Mahnreihe einer Rechnung — als reine Funktion.
///
/// Aus der Leiter (<see cref="MahnRegel"/>), dem Kundensegment, den bisher verschickten Stufen,
/// einer laufenden Frist und der Fälligkeit ergibt sich, was als Nächstes zu tun ist.
/// </summary>
public static class MahnReihe
{
    /// <summary>
    /// Die Stufe, die als <b>Nächstes</b> geschrieben wird.
    /// <c>null</c>, wenn die Reihe erschöpft ist oder für das Segment keine Stufe gilt.
    /// </summary>
    public static MahnRegel? NaechsteRegel(
        IEnumerable<MahnRegel> leiter,
        int? hoechsteVerschickteStufe,
        string? segment = null)
        => NaechsteAus(DesSegments(leiter, segment), hoechsteVerschickteStufe);

    /// <summary>
    /// Ab wann die Stufe <b>frühestens</b> verschickt wird.
    /// <c>null</c>, wenn keine Stufe übergeben wurde.
    /// </summary>
    public static DateTime? Schwelle(MahnRegel? regel, DateTime faellig, DateTime? letztesSchreiben)
    {
        // A missing stage yields no threshold rather than a date.
        if (regel is null)
            return null;

        // The stage may go out only when both waits are over, so the later date wins; on a tie the
        // due-date threshold is returned.
        var nachFaelligkeit = NachFaelligkeit(regel, faellig);
        var nachVorstufe = NachVorstufe(regel, letztesSchreiben);

        return nachVorstufe is { } vorstufe && vorstufe > nachFaelligkeit ? vorstufe : nachFaelligkeit;
    }

    /// <summary>
    /// Was als Nächstes zu tun ist. <b>Einzige</b> Stelle, an der Schwelle <i>und</i> Frist zusammenkommen.
    ///
    /// Eine bekannte, noch nicht abgelaufene Frist schiebt die nächste Stufe auf das Ende dieser Frist.
    /// Reicht sie über die Schwelle der nächsten Stufe hinaus, gilt sie weiter.
    /// </summary>
    public static MahnReihenSchritt Naechster(
        IEnumerable<MahnRegel> leiter,
        string? segment,
        int? hoechsteVerschickteStufe,
        DateTime? letztesSchreiben,
        DateTime? bekannteFrist,
        DateTime faellig,
        DateTime heute)
    {
        // Only calendar days count, so a time of day never shifts a comparison by a day.
        heute = heute.Date;
        faellig = faellig.Date;

        // A segment without stages is reported before the deadline is looked at, so a running
        // deadline never hides a missing ladder.
        var passende = DesSegments(leiter, segment);
        if (passende.Count == 0)
            return new MahnReihenSchritt(null, MahnReihenLage.KeineRegel);

        // A deadline that is absent or already expired by today plays no part; only a running one
        // moves the next stage.
        DateTime? frist = bekannteFrist is { } b && !MahnFrist.IstAbgelaufen(b, heute)
            ? MahnFrist.NaechsteStufeAb(b)
            : null;

        var naechste = NaechsteAus(passende, hoechsteVerschickteStufe);
        if (naechste is null)
        {
            // With the ladder exhausted, a running deadline is still reported, so the caller sees
            // its end instead of Erschoepft.
            return frist is { } f
                ? new MahnReihenSchritt(null, MahnReihenLage.FristLaeuft, f)
                : new MahnReihenSchritt(null, MahnReihenLage.Erschoepft);
        }

        var nachFaelligkeit = NachFaelligkeit(naechste, faellig);
        var nachVorstufe = NachVorstufe(naechste, letztesSchreiben);

        // On a tie between the two thresholds the due-date one counts, so the wait is reported as
        // WartetAufStufe, not StufenAbstand.
        var vorstufeZaehlt = nachVorstufe is { } vs && vs > nachFaelligkeit;
        var ausfuehrbarAb = vorstufeZaehlt ? nachVorstufe!.Value : nachFaelligkeit;

        // Noch nicht fällig — die Zahl ist die Zukunft.
        if (heute <= faellig)
            return new MahnReihenSchritt(naechste, MahnReihenLage.NichtFaellig, ausfuehrbarAb);

        // Schwelle erreicht: ausführbar, solange keine Frist läuft.
        if (ausfuehrbarAb <= heute)
            return frist is { } fristAn
                ? new MahnReihenSchritt(naechste, MahnReihenLage.FristLaeuft, fristAn)
                : new MahnReihenSchritt(naechste, MahnReihenLage.Ausfuehrbar);

        // Vor der Schwelle, aber die laufende Frist reicht über sie hinaus — sie gilt weiter.
        if (frist is { } nochFrist && nochFrist >= ausfuehrbarAb)
            return new MahnReihenSchritt(naechste, MahnReihenLage.FristLaeuft, nochFrist);

        // Die Stufe wartet an ihrer Schwelle — entweder auf den Abstand zur Vorstufe oder auf die Tage
        // nach Fälligkeit.
        return new MahnReihenSchritt(
            naechste,
            vorstufeZaehlt ? MahnReihenLage.AbstandOffen : MahnReihenLage.SchwelleOffen,
            ausfuehrbarAb);
    }

    /// <summary>Die Stufen des Segments, aufsteigend geordnet.</summary>
    private static List<MahnRegel> DesSegments(IEnumerable<MahnRegel> leiter, string? segment)
    {
        // A blank segment matches no specific segment, so only rules for "Alle" remain. Names
        // compare case-sensitively.
        var gesucht = string.IsNullOrWhiteSpace(segment) ? null : segment;
        // A null ladder or null entries give fewer rules instead of an exception.
        return (leiter ?? [])
            .Where(r => r is not null)
            .Where(r => r.KundenSegment == "Alle" || r.KundenSegment == gesucht)
            .OrderBy(r => r.Stufe)
            .ToList();
    }

    /// <summary>
    /// With nothing sent the lowest stage is next; otherwise the lowest stage strictly above the
    /// highest sent, so gaps are skipped: sent 2 with stages 1, 3, 4 gives 3.
    /// </summary>
    private static MahnRegel? NaechsteAus(List<MahnRegel> passende, int? hoechsteVerschickteStufe)
        => passende.FirstOrDefault(r => !hoechsteVerschickteStufe.HasValue || r.Stufe > hoechsteVerschickteStufe.Value);

    /// <summary>
    /// At least one day after due, even for zero or negative days: due on the 10th with 0 days
    /// gives the 11th, with 14 days the 24th.
    /// </summary>
    private static DateTime NachFaelligkeit(MahnRegel regel, DateTime faellig)
        => faellig.Date.AddDays(Math.Max(1, regel.TageNachFaelligkeit));

    /// <summary>Ohne letztes Schreiben oder ohne Abstand zur Vorstufe gibt es keine Schwelle nach der Vorstufe.</summary>
    private static DateTime? NachVorstufe(MahnRegel regel, DateTime? letztesSchreiben)
        => letztesSchreiben is { } letzter && regel.TageNachVorstufe > 0
            ? letzter.Date.AddDays(regel.TageNachVorstufe)
            : null;
}
