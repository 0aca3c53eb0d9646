/*
 * Turns a saved service order, its spare-part lines and optional machine and master data into an
 * ArbeitsberichtAnlage. Baue checks its preconditions first. It then builds one leading position
 * for the order itself, followed by one position per spare part. Finally it derives the employee,
 * title and description from fallback chains. Blank-aware text choice and joining go through
 * ErsterText and BaueAnlagenText.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Arbeitsberichte;

/// <summary>
/// Erzeugt die Stammdaten eines Arbeitsberichts ohne WPF- oder
/// Supabase-Abhängigkeiten.
/// </summary>
public static class ArbeitsberichtAnlageBuilder
{
    /// <summary>
    /// Only these five order types count as productive. Any other value returns false, which makes
    /// Baue reject the order.
    /// </summary>
    public static bool IstProduktiverServiceauftrag(ServiceAuftragTyp typ)
    {
        return typ is ServiceAuftragTyp.Reparatur
            or ServiceAuftragTyp.Kundendienstleistung
            or ServiceAuftragTyp.Bestellung
            or ServiceAuftragTyp.Garantie
            or ServiceAuftragTyp.NachbesserungKostenpflichtig;
    }

    /// <summary>
    /// Requires a non-null order with Id &gt; 0, a productive type and a non-blank QR token, and
    /// throws ArgumentException otherwise. Ersatzteile and ersatzteilStamm may be null; the parts
    /// then count as empty and the master lookup is skipped.
    /// </summary>
    public static ArbeitsberichtAnlage Baue(
        Reparatur reparatur,
        IEnumerable<ReparaturErsatzteilPosition> ersatzteile,
        Maschine? maschine,
        IReadOnlyDictionary<int, MaschinenErsatzteil>? ersatzteilStamm,
        string berichtQrToken,
        int? laufkarteId = null)
    {
        ArgumentNullException.ThrowIfNull(reparatur);

        if (reparatur.Id <= 0)
            throw new ArgumentException("Der Serviceauftrag muss vor dem Arbeitsbericht gespeichert sein.", nameof(reparatur));

        if (!IstProduktiverServiceauftrag(reparatur.AuftragTyp))
            throw new ArgumentException("Pause und Fahrtzeit erhalten keinen Arbeitsbericht.", nameof(reparatur));

        if (string.IsNullOrWhiteSpace(berichtQrToken))
            throw new ArgumentException("Der QR-Token fehlt.", nameof(berichtQrToken));

        var anlage = BaueAnlagenText(reparatur, maschine);
        // The leading position uses number 1 and takes its article number from the trimmed
        // LaufkartenNr, or "SA-42" for order 42 with a blank one. A quantity of zero or less falls
        // back to 1.
        var positionen = new List<ArbeitsberichtPosition>
        {
            new()
            {
                FirmaId = reparatur.Firma_Id,
                PositionsNr = 1,
                ArtikelNr = string.IsNullOrWhiteSpace(reparatur.LaufkartenNr)
                    ? $"SA-{reparatur.Id}"
                    : reparatur.LaufkartenNr.Trim(),
                Benennung = reparatur.Fehlerbeschreibung?.Trim() ?? string.Empty,
                Menge = reparatur.GesamtMenge > 0 ? reparatur.GesamtMenge : 1m,
                Einheit = "Stk.",
                Anlage = anlage
            }
        };

        // Spare parts are numbered 10, 20, 30 and so on, so they always follow the leading
        // position 1.
        var position = 10;
        foreach (var ersatzteil in ersatzteile ?? [])
        {
            MaschinenErsatzteil? stammteil = null;
            // The master part is looked up only when the line has an ErsatzteilId and a dictionary
            // was passed. A missing key leaves stammteil null.
            if (ersatzteil.ErsatzteilId is { } ersatzteilId)
                ersatzteilStamm?.TryGetValue(ersatzteilId, out stammteil);

            var lagerort = stammteil?.Lagerort?.Trim() ?? string.Empty;
            positionen.Add(new ArbeitsberichtPosition
            {
                FirmaId = reparatur.Firma_Id,
                PositionsNr = position,
                ProduktId = ersatzteil.ErsatzteilId,
                ArtikelNr = ersatzteil.Artikelnummer?.Trim() ?? stammteil?.InterneNummer?.Trim() ?? string.Empty,
                Benennung = ersatzteil.Bezeichnung?.Trim() ?? stammteil?.Name?.Trim() ?? string.Empty,
                Menge = ersatzteil.Menge,
                Einheit = "Stk.",
                Hauptlager = string.IsNullOrWhiteSpace(lagerort) ? string.Empty : "Hauptlager",
                Hauptlagerplatz = lagerort,
                Anlage = anlage,
                Charge = string.Empty,
                Tracking = ersatzteil.Notiz?.Trim() ?? string.Empty,
                UrspruenglicherArtikel = stammteil?.HerstellerTeilenummer?.Trim() ?? string.Empty
            });

            position += 10;
        }

        // The first non-null id wins, in this order: main employee, then responsible person, then
        // the appointment technician.
        var mitarbeiterId = reparatur.HauptMitarbeiterId
            ?? reparatur.ZustaendigerId
            ?? reparatur.TerminTechnikerId;
        // The name chain uses its own sources and picks the first non-blank text, so the name need
        // not belong to the id chosen above.
        var mitarbeiterName = ErsterText(
            reparatur.ZustaendigerName,
            reparatur.TerminTechnikerName,
            reparatur.GemeldetVon);
        // The enum name comes first. With a null description the result is "Reparatur:" after
        // trimming, and with one it reads like "Reparatur: Pumpe defekt".
        var titel = $"{reparatur.AuftragTyp}: {reparatur.Fehlerbeschreibung}".Trim();
        // Blank parts are dropped before joining, so customer, site and machine "Kunde A", "" and
        // "M1" give "Kunde A · M1".
        var beschreibung = string.Join(
            " · ",
            new[] { reparatur.KundeName?.Trim(), reparatur.StandortIntern?.Trim(), maschine?.MaschinenName?.Trim() }
                .Where(x => !string.IsNullOrWhiteSpace(x)));

        // Generation always starts at 1, and the token is stored trimmed. Nummer is not set here
        // and keeps its default "".
        return new ArbeitsberichtAnlage(positionen)
        {
            FirmaId = reparatur.Firma_Id,
            ReparaturId = reparatur.Id,
            ReparaturLaufkarteId = laufkarteId,
            Generation = 1,
            BerichtQrToken = berichtQrToken.Trim(),
            Titel = titel,
            Beschreibung = beschreibung,
            MitarbeiterId = mitarbeiterId,
            MitarbeiterNameSnapshot = mitarbeiterName
        };
    }

    private static string BaueAnlagenText(Reparatur reparatur, Maschine? maschine)
    {
        var maschinenName = maschine?.MaschinenName?.Trim();
        // When the machine name is blank but the order carries an id such as 7, the text falls
        // back to "Maschine #7".
        if (string.IsNullOrWhiteSpace(maschinenName) && reparatur.MaschineId > 0)
            maschinenName = $"Maschine #{reparatur.MaschineId}";

        // The order's internal site takes precedence over the machine's own site. If both are
        // blank, only the machine part remains.
        var standort = ErsterText(reparatur.StandortIntern, maschine?.Standort);
        return string.Join(
            " · ",
            new[] { maschinenName, standort }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or "" when none qualifies
    /// or no values are given.
    /// </summary>
    private static string ErsterText(params string?[] werte) =>
        werte.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? string.Empty;
}
