using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>Hilfen zum Zuordnen und Auswerten von Mahnbelegen und Mahnregister-Zeilen.</summary>
public static class MahnSchreibenAblagen
{
    public const string BelegartMahnung = "Mahnung";

    /// <summary>
    /// Type names are compared trimmed and case-insensitively. A null document or a null type is
    /// never a reminder.
    /// </summary>
    public static bool IstMahnbeleg(Dokument beleg)
        => string.Equals(beleg?.DokumentTyp?.Trim(), BelegartMahnung, StringComparison.OrdinalIgnoreCase);

    /// <summary>Ein Mahnbeleg, der weder storniert noch ein Entwurf ist.</summary>
    public static bool IstVersendeterMahnbeleg(Dokument beleg)
        => beleg != null
           && IstMahnbeleg(beleg)
           && !MahnSaldo.IstStorniert(beleg)
           && !EuerVorgangMapper.IstEntwurf(beleg);

    public static bool IstForderungsBelegart(string? dokumentTyp)
    {
        var typ = dokumentTyp?.Trim();
        return string.Equals(typ, "Rechnung", StringComparison.OrdinalIgnoreCase)
               || AnzahlungsBetragRegel.IstAbschlagsartig(typ);
    }

    /// <summary>
    /// The snapshot level takes precedence over the document's own level. Negative values are
    /// clamped to 0, so a missing level and level 0 look the same.
    /// </summary>
    public static int Stufe(Dokument? mahnbeleg)
        => Math.Max(0, mahnbeleg?.MahnungSnapshot?.Mahnstufe ?? mahnbeleg?.Mahnstufe ?? 0);

    /// <summary>
    /// Falls back to the document date when the snapshot has no usable date. Either value is
    /// reduced to the calendar day.
    /// </summary>
    public static DateTime? Mahndatum(Dokument? mahnbeleg)
        => Gueltig(mahnbeleg?.MahnungSnapshot?.Mahndatum)
           ?? Gueltig(mahnbeleg?.Datum);

    public static DateTime? Frist(Dokument? mahnbeleg)
        => Gueltig(mahnbeleg?.MahnungSnapshot?.FristDatum);

    /// <summary>Ordnet Mahnbelege verknüpfungsstark einer Forderung zu (id → Forderung).</summary>
    /// <param name="verknuepfteIds">
    /// Optional. Liefert je Mahnung-<c>id</c> die Ids der mit ihr verknüpften Belege. Nur reine Zuordnung;
    /// fehlt der Lieferant, gelten die sonstigen Wege.
    /// </param>
    public static Dictionary<int, List<Dokument>> JeForderung(
        IEnumerable<Dokument> alle,
        Func<int, IEnumerable<int>>? verknuepfteIds = null)
    {
        // Documents with an ID of 0 or below stay out of the index, so they are never assigned.
        // When IDs are duplicated, the first document wins.
        var liste = (alle ?? Enumerable.Empty<Dokument>()).Where(d => d != null).ToList();
        var byId = new Dictionary<int, Dokument>();
        foreach (var d in liste)
            if (d.ID > 0) byId.TryAdd(d.ID, d);

        var mahnbelege = liste.Where(IstMahnbeleg).Where(m => m.ID > 0).ToList();

        IEnumerable<int> Verknuepft(int id)
        {
            // A lookup that throws counts as "no links", so one bad entry cannot stop the whole
            // assignment.
            try { return verknuepfteIds?.Invoke(id) ?? Enumerable.Empty<int>(); }
            catch { return Enumerable.Empty<int>(); }
        }
        bool IstForderungsbeleg(int id)
            => byId.TryGetValue(id, out var d) && IstForderungsBelegart(d.DokumentTyp);

        // Direkte Verweise (Snapshot, Referenz) vor den Verknüpfungen.
        var rolle = new Dictionary<int, int>();
        foreach (var m in mahnbelege)
        {
            int? direkt = null;
            // The order is snapshot invoice, then reference, then the first linked claim document.
            // Snapshot IDs beyond int range are skipped rather than cast.
            if (m.MahnungSnapshot?.RechnungId is long rid && rid > 0 && rid <= int.MaxValue && IstForderungsbeleg((int)rid))
                direkt = (int)rid;
            else if (m.ReferenzDokumentID is int refId && refId > 0 && IstForderungsbeleg(refId))
                direkt = refId;
            else
                foreach (var id in Verknuepft(m.ID))
                    if (IstForderungsbeleg(id)) { direkt = id; break; }
            if (direkt is { } d0) rolle[m.ID] = d0;
        }

        // Mahnungen ohne direkten Verweis übernehmen die Zuordnung einer verknüpften oder
        // referenzierten Mahnung.
        for (var runde = 0; runde < 8; runde++)
        {
            // Passes are capped at 8, so reminders that point at each other cannot loop forever. A
            // reminder still without a claim after the last pass is left out of the result.
            var geaendert = false;
            foreach (var m in mahnbelege)
            {
                if (rolle.ContainsKey(m.ID)) continue;
                // A missing reference becomes 0 and is filtered out with the other non-positive
                // IDs.
                foreach (var id in Verknuepft(m.ID).Append(m.ReferenzDokumentID ?? 0).Where(i => i > 0))
                    if (rolle.TryGetValue(id, out var f)) { rolle[m.ID] = f; geaendert = true; break; }
            }
            if (!geaendert) break;
        }

        var nachForderung = new Dictionary<int, List<Dokument>>();
        foreach (var m in mahnbelege)
        {
            if (!rolle.TryGetValue(m.ID, out var fid)) continue;
            if (!nachForderung.TryGetValue(fid, out var liste2)) nachForderung[fid] = liste2 = new List<Dokument>();
            liste2.Add(m);
        }
        return nachForderung;
    }

    /// <summary>
    /// Fasst verschickte Register-Zeilen und versendete Mahnbelege zu einem Stand zusammen.
    /// </summary>
    public static MahnSchreibenStand Stand(
        IEnumerable<MahnungModel> verschickteZeilen,
        IEnumerable<Dokument> versendeteMahnbelege)
    {
        var zeilen = (verschickteZeilen ?? Enumerable.Empty<MahnungModel>()).Where(z => z != null).ToList();
        var mahnbelege = (versendeteMahnbelege ?? Enumerable.Empty<Dokument>()).Where(b => b != null).ToList();

        // maxStufe stays null only when both lists are empty.
        int? maxStufe = null;
        DateTime? neuestesDatum = null;

        // Register-Stufen erst gegen die Mahnbelege abgleichen, sonst zählen Schreiben doppelt.
        var registerStufen = RegisterStufen(zeilen, mahnbelege);

        // registerStufen is aligned with zeilen by index.
        for (var i = 0; i < zeilen.Count; i++)
        {
            maxStufe = Math.Max(maxStufe ?? 0, registerStufen[i]);
            neuestesDatum = neuestesDatum is { } a && a >= zeilen[i].MahnDatum ? a : zeilen[i].MahnDatum;
        }
        foreach (var b in mahnbelege)
        {
            var s = Stufe(b);
            maxStufe = Math.Max(maxStufe ?? 0, s);
            if (Mahndatum(b) is { } md)
                neuestesDatum = neuestesDatum is { } c && c >= md ? c : md;
        }

        var frist = MahnFrist.Spaeteste(
            zeilen.Select(z => z.Zahlungsfrist)
                  .Concat(mahnbelege.Select(Frist)));

        // Anzahl is the larger of the two counts, not their sum. For example, 2 rows and 3
        // documents give 3.
        return new MahnSchreibenStand(maxStufe, neuestesDatum, frist, Math.Max(zeilen.Count, mahnbelege.Count));
    }

    public static bool HatVersandspur(MahnungModel zeile)
        => zeile != null
           && (HatMahnbeleg(zeile)
               || MahnVersandKanal.IstBekannt(zeile.VersandKanal)
               || Gueltig(zeile.VersandDatum) != null
               || Gueltig(zeile.Zahlungsfrist) != null);

    /// <summary>
    /// Ermittelt die wirksamen Stufen der Register-Zeilen.
    /// </summary>
    /// <remarks>
    /// Versendete Mahnbelege ohne Stufe werden zuerst Zeilen ohne Stufe zugeordnet, über die
    /// Belegmarke oder das Mahndatum. Ein übrig gebliebener Beleg am Tag einer Zeile der Stufe 1
    /// ohne eigene Versandspur setzt diese Zeile auf Stufe 0.
    /// </remarks>
    /// <param name="zeilen">Alle Zeilen des Registers; bereits verschickte werden gegen ihren Beleg abgestimmt.</param>
    /// <param name="versendeteMahnbelege">Alle sichtbaren Mahnschreiben des Falls.</param>
    /// <returns>Die wirksamen Stufen in <paramref name="zeilen"/>-Reihenfolge.</returns>
    public static int[] RegisterStufen(
        IReadOnlyList<MahnungModel> zeilen,
        IEnumerable<Dokument> versendeteMahnbelege)
    {
        var verbuchte = zeilen ?? Array.Empty<MahnungModel>();
        var wirksam = new int[verbuchte.Count];
        for (var i = 0; i < verbuchte.Count; i++)
            wirksam[i] = Math.Max(0, verbuchte[i]?.MahnStufe ?? 0);

        // Only sent reminder documents without their own level can be matched to a row. Distinct
        // relies on the equality of Dokument.
        var offen = (versendeteMahnbelege ?? Enumerable.Empty<Dokument>())
            .Where(b => IstVersendeterMahnbeleg(b) && Stufe(b) == 0)
            .Distinct()
            .ToList();
        // Without such documents the stored levels come back unchanged, with negatives clamped to
        // 0.
        if (offen.Count == 0) return wirksam;

        // Erst fest verknüpfte Belege (genau einmal), dann die Zeilen ohne eigene
        // Versandspur — je Fund und Beleg nur ein Mal.
        for (var i = 0; i < verbuchte.Count && offen.Count > 0; i++)
        {
            var zeile = verbuchte[i];
            // First pass: each level-0 row consumes one matching document. It matches by mark if
            // the row has a reminder document, otherwise by date, so that document is not used
            // again in the second pass.
            if (zeile == null || wirksam[i] != 0) continue;
            var beleg = HatMahnbeleg(zeile)
                ? offen.FirstOrDefault(b => MahnRegisterMarke.GehoertZu(zeile, b.ID))
                : offen.FirstOrDefault(b => AmTag(b, zeile.MahnDatum));
            if (beleg != null) offen.Remove(beleg);
        }
        for (var i = 0; i < verbuchte.Count && offen.Count > 0; i++)
        {
            var zeile = verbuchte[i];
            // Second pass: a level-1 row with no send trace that shares its day with a leftover
            // document drops to level 0, and that document is consumed.
            if (zeile == null || wirksam[i] != 1 || HatVersandspur(zeile)) continue;
            var beleg = offen.FirstOrDefault(b => AmTag(b, zeile.MahnDatum));
            if (beleg != null) { offen.Remove(beleg); wirksam[i] = 0; }
        }

        return wirksam;
    }

    /// <summary>
    /// The "(Mahnbeleg " marker in the note is matched case-sensitively.
    /// </summary>
    private static bool HatMahnbeleg(MahnungModel zeile)
        => zeile.MahnbelegId.GetValueOrDefault() > 0
           || (zeile.Notiz ?? string.Empty).Contains("(Mahnbeleg ", StringComparison.Ordinal);

    private static bool AmTag(Dokument beleg, DateTime tag)
    {
        // A row without a valid date never matches.
        if (Gueltig(tag) is not { } t) return false;
        return Mahndatum(beleg) == t || Gueltig(beleg.Datum) == t;
    }

    /// <summary>
    /// Dates in year 1, such as default(DateTime), count as missing. Valid dates lose their time of
    /// day.
    /// </summary>
    private static DateTime? Gueltig(DateTime? datum)
        => datum is { Year: > 1 } d ? d.Date : null;
}

/// <summary>Zusammengefasster Stand der Mahnschreiben eines Falls.</summary>
public sealed record MahnSchreibenStand(int? MaxStufe, DateTime? LetztesDatum, DateTime? Frist, int Anzahl);
