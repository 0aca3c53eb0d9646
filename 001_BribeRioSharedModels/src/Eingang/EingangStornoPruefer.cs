/*
 * Decides whether an intake record may be cancelled or deleted, based on the position and
 * attachment lists passed in. Both checks first narrow those lists to entries whose FirmaId and
 * record id match the record, so callers can pass unfiltered collections. The cancellation check
 * returns a code plus the affected positions, and the deletion check returns a code plus the
 * counts of matched positions and attachments. Each check tests its conditions in a fixed order,
 * and the first one that matches decides the code. The class holds no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Eingang;

public static class EingangStornoPruefer
{
    public static EingangStornoErgebnis PruefeStorno(
        Eingangsvorgang vorgang,
        IReadOnlyCollection<Eingangsposition> positionen)
    {
        ArgumentNullException.ThrowIfNull(vorgang);
        ArgumentNullException.ThrowIfNull(positionen);

        // An already cancelled record returns before any position is examined, so the result
        // carries an empty position list.
        if (vorgang.Status == EingangsvorgangStatus.Storniert)
        {
            return new EingangStornoErgebnis(
                EingangStornoCode.BlockiertBereitsStorniert,
                Array.Empty<EingangStornoBetroffenePosition>());
        }

        Eingangsposition[] eigenePositionen = EigenePositionen(vorgang, positionen);

        EingangStornoBetroffenePosition[] uebergabebetroffene = eigenePositionen
            .Where(position => position.IstAnWerkstattUebergeben)
            .Select(Betroffene)
            .ToArray();

        // The handover check runs before the preparation check, so once any position is handed
        // over, only those positions are reported, even if others have a ReparaturId.
        if (uebergabebetroffene.Length > 0)
        {
            return new EingangStornoErgebnis(
                EingangStornoCode.BlockiertWerkstattUebergabe,
                uebergabebetroffene);
        }

        // Handed-over positions cannot reach this point. Example: one position with a ReparaturId
        // and one plain position give ErlaubtMitWarnung with a single entry.
        EingangStornoBetroffenePosition[] vorbereitungsbetroffene = eigenePositionen
            .Where(position => position.ReparaturId.HasValue || position.IstWerkstattbereit)
            .Select(Betroffene)
            .ToArray();

        return vorbereitungsbetroffene.Length == 0
            ? new EingangStornoErgebnis(
                EingangStornoCode.Erlaubt,
                Array.Empty<EingangStornoBetroffenePosition>())
            : new EingangStornoErgebnis(
                EingangStornoCode.ErlaubtMitWarnung,
                vorbereitungsbetroffene);
    }

    public static EingangLoeschErgebnis PruefeLoeschung(
        Eingangsvorgang vorgang,
        IReadOnlyCollection<Eingangsposition> positionen,
        IReadOnlyCollection<Eingangsanhang> anhaenge)
    {
        ArgumentNullException.ThrowIfNull(vorgang);
        ArgumentNullException.ThrowIfNull(positionen);
        ArgumentNullException.ThrowIfNull(anhaenge);

        Eingangsposition[] eigenePositionen = EigenePositionen(vorgang, positionen);
        Eingangsanhang[] eigeneAnhaenge = EigeneAnhaenge(vorgang, eigenePositionen, anhaenge);

        // The counts are returned even when deletion is blocked.
        EingangLoeschCode code = Ergebnis();

        return new EingangLoeschErgebnis(code, eigenePositionen.Length, eigeneAnhaenge.Length);

        EingangLoeschCode Ergebnis()
        {
            // The first matching reason wins. Example: no attachments and a position with both
            // EingangserwartungId and RetoureId gives BlockiertHatErwartungsbezug.
            if (eigeneAnhaenge.Length > 0)
            {
                return EingangLoeschCode.BlockiertHatAnhaenge;
            }

            if (eigenePositionen.Any(position =>
                position.ReparaturId.HasValue ||
                position.IstWerkstattbereit ||
                position.IstAnWerkstattUebergeben))
            {
                return EingangLoeschCode.BlockiertHatReparaturbezug;
            }

            if (eigenePositionen.Any(position => position.EingangserwartungId.HasValue))
            {
                return EingangLoeschCode.BlockiertHatErwartungsbezug;
            }

            // A QuelleDokumentPositionId that is null, empty or whitespace counts as absent.
            if (eigenePositionen.Any(position =>
                position.RetoureId.HasValue ||
                position.QuelleDokumentId.HasValue ||
                !string.IsNullOrWhiteSpace(position.QuelleDokumentPositionId)))
            {
                return EingangLoeschCode.BlockiertHatRetoureOderDokument;
            }

            return EingangLoeschCode.Erlaubt;
        }
    }

    private static Eingangsposition[] EigenePositionen(
        Eingangsvorgang vorgang,
        IReadOnlyCollection<Eingangsposition> positionen)
    {
        // Both ids must match, so a position with the right record id but another FirmaId is
        // ignored.
        return positionen
            .Where(position => position.FirmaId == vorgang.FirmaId &&
                               position.EingangsvorgangId == vorgang.Id)
            .ToArray();
    }

    private static Eingangsanhang[] EigeneAnhaenge(
        Eingangsvorgang vorgang,
        IReadOnlyCollection<Eingangsposition> eigenePositionen,
        IReadOnlyCollection<Eingangsanhang> anhaenge)
    {
        // An attachment counts if it is linked to the record directly or to one of its own
        // positions. FirmaId must match in both cases, and attachments linked to another record's
        // positions are not counted.
        HashSet<int> positionsIds = eigenePositionen.Select(position => position.Id).ToHashSet();

        return anhaenge
            .Where(anhang => anhang.FirmaId == vorgang.FirmaId &&
                              (anhang.EingangsvorgangId == vorgang.Id ||
                               (anhang.EingangspositionId.HasValue &&
                                positionsIds.Contains(anhang.EingangspositionId.Value))))
            .ToArray();
    }

    private static EingangStornoBetroffenePosition Betroffene(Eingangsposition position)
    {
        return new EingangStornoBetroffenePosition(
            position.PositionsNr,
            position.Bezeichnung,
            position.ReparaturId,
            position.AnWerkstattUebergebenAmUtc);
    }
}
