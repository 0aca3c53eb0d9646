using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Das Ergebnis der Inhaltsprüfung: vollständig oder mit den Mängeln als Text.
/// </summary>
public sealed record PaketInhaltBefund(bool IstVollstaendig, IReadOnlyList<string> Maengel);

/// <summary>
/// Die reine Prüfung der Paketzuordnung, ohne Datenbank und ohne Oberfläche.
/// </summary>
public static class PaketInhaltPruefung
{
    /// <summary>
    /// Prüft, ob die Zuordnung jeder versandrelevanten Position die volle Menge
    /// gibt, jedes Paket Inhalt hat und ausschließlich bekannte Positionen und
    /// Pakete nennt. Ohne Zuordnungssätze ist die Zuordnung nicht vollständig.
    /// </summary>
    public static PaketInhaltBefund Pruefe(
        IEnumerable<ShipmentPosition>? positionen,
        IEnumerable<Paket>? pakete,
        IEnumerable<PaketPosition>? zuordnung)
    {
        var relevant = PaketAufteilung.Relevante(positionen);
        // Null parcels are dropped and the rest sorted by PaketNr, so the empty-parcel messages
        // come out in parcel number order.
        var paketListe = (pakete ?? Enumerable.Empty<Paket>())
            .Where(p => p is not null).OrderBy(p => p.PaketNr).ToList();
        var zuordnungsListe = (zuordnung ?? Enumerable.Empty<PaketPosition>())
            .Where(z => z is { Menge: > 0 }).ToList();

        var maengel = new List<string>();
        if (zuordnungsListe.Count == 0)
        {
            // Ohne Zuordnungssätze genügt ein einziger Hinweis statt eines Mangels
            // je Position und Paket.
            return new PaketInhaltBefund(false,
                ["Für die Pakete ist noch nicht festgelegt, welche Artikel darin liegen."]);
        }

        var paketIds = paketListe.Select(p => p.Id).ToHashSet();
        var positionIds = relevant.Select(p => p.Id).ToHashSet();

        if (zuordnungsListe.Any(z => !paketIds.Contains(z.PaketId)))
            maengel.Add("Die Zuordnung nennt ein Paket, das es nicht mehr gibt.");
        // Rows for positions that are not shipped, or have no MengeGesamt, are reported here. They
        // also never count as content of a parcel below.
        if (zuordnungsListe.Any(z => !positionIds.Contains(z.ShipmentPositionId)))
            maengel.Add("Die Zuordnung nennt eine Position, die nicht (mehr) versendet wird.");
        foreach (var position in relevant)
        {
            var zugeordnet = zuordnungsListe
                .Where(z => z.ShipmentPositionId == position.Id)
                .Sum(z => z.Menge);
            // Too many is a defect as well as too few: 12 of 10 pieces is reported just like 8 of
            // 10.
            if (zugeordnet != position.MengeGesamt)
                maengel.Add($"{Name(position)}: {zugeordnet} von {position.MengeGesamt} Stück zugeordnet.");
        }
        foreach (var paket in paketListe)
        {
            // Only rows for relevant positions count, so a parcel holding nothing but an unknown
            // position is still reported as empty.
            var hat = zuordnungsListe.Any(
                z => z.PaketId == paket.Id && positionIds.Contains(z.ShipmentPositionId));
            if (!hat) maengel.Add(
                $"Paket {paket.PaketNr} hat keinen Inhalt — für den Zoll braucht jedes Paket mindestens einen Artikel.");
        }

        return new PaketInhaltBefund(maengel.Count == 0, maengel);
    }

    /// <summary>
    /// Der Vorschlag für die Paketzuordnung: <see cref="PaketInhaltVerteilung.Stueckverteilung"/>
    /// verteilt die Stücke nach Gewicht auf die Pakete, dieser Typ macht daraus die
    /// Zeilen. NULL wenn es keinen versandrelevanten Artikel oder kein Paket gibt,
    /// oder wenn die Verteilung nicht gelingt.
    /// </summary>
    public static List<PaketPosition>? Vorschlag(
        IEnumerable<ShipmentPosition>? positionen, IEnumerable<Paket>? pakete)
    {
        var relevant = PaketAufteilung.Relevante(positionen);
        var paketListe = (pakete ?? Enumerable.Empty<Paket>())
            .Where(p => p is not null).OrderBy(p => p.PaketNr).ToList();
        if (relevant.Count == 0 || paketListe.Count == 0) return null;

        // Missing unit or parcel weights go in as 0 kg, so the proposal is still made instead of
        // failing.
        var mengen = PaketInhaltVerteilung.Stueckverteilung(
            relevant.Select(p => p.MengeGesamt).ToList(),
            relevant.Select(p => p.EinzelgewichtKg ?? 0m).ToList(),
            paketListe.Select(p => p.GewichtKg ?? 0m).ToList());
        if (mengen is null) return null;

        var zuordnungen = new List<PaketPosition>();
        // Index p follows the sorted parcel list and i the relevant list, the same order given to
        // Stueckverteilung, so each matrix cell maps back to the right Ids. Only positive cells
        // become rows.
        for (var p = 0; p < paketListe.Count; p++)
            for (var i = 0; i < relevant.Count; i++)
                if (mengen[p, i] > 0)
                    zuordnungen.Add(new PaketPosition
                    {
                        PaketId = paketListe[p].Id,
                        ShipmentPositionId = relevant[i].Id,
                        Menge = mengen[p, i],
                    });
        return zuordnungen;
    }

    /// <summary>
    /// Falls back from the description to the article number to the Id, so every message names the
    /// position.
    /// </summary>
    private static string Name(ShipmentPosition p)
        => !string.IsNullOrWhiteSpace(p.Bezeichnung) ? p.Bezeichnung.Trim()
           : !string.IsNullOrWhiteSpace(p.ArtikelNr) ? p.ArtikelNr.Trim()
           : $"Position {p.Id}";
}
