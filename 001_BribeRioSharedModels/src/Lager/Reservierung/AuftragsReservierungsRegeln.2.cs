using BribeRio.SharedModels.EnumExtensions;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Services;

namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Regeln der systemweiten Auftragsreservierung: welche Belege und Positionen einen Abgleich auslösen, wann der Beleg reserviert bzw. gelöst wird und welcher Schlüssel die Positionen stabil hält (PositionID, sonst effektiver Positionsschlüssel bzw. Typ, Nummer und Index). Reine Berechnung ohne IO.
/// </summary>
public static class AuftragsReservierungsRegeln
{
    /// <summary>Typkennung des Auftrags (Enum DokumentArt.Auftrag).</summary>
    public const string TypAuftrag = "Auftrag";

    /// <summary>Typkennung der Auftragsbestätigung (Enum DokumentArt.Auftragsbestaetigung).</summary>
    public const string TypAuftragsbestaetigung = "Auftragsbestaetigung";

    /// <summary>
    /// Reason codes for an inactive document, stored in InaktivGrund.
    /// </summary>
    public const string GrundEntwurf = "entwurf";
    public const string GrundStorniert = "storniert";
    public const string GrundAbgeschlossen = "abgeschlossen";
    public const string GrundStatusUnbekannt = "status_unbekannt";
    public const string GrundGeloescht = "geloescht";

    /// <summary>
    /// Log codes describing what triggered the reconciliation, passed through as Ursache.
    /// </summary>
    public const string UrsacheAuftragGespeichert = "auftrag_gespeichert";
    public const string UrsacheZustandGeaendert = "zustand_geaendert";
    public const string UrsacheImport = "import";
    public const string UrsacheBelegGeloescht = "beleg_geloescht";
    public const string UrsacheRechnungGebucht = "rechnung_gebucht";
    public const string UrsacheRechnungStorniert = "rechnung_storniert";
    public const string UrsacheRechnungGeloescht = "rechnung_geloescht";
    public const string UrsacheWareneingang = "wareneingang";
    public const string UrsacheLagerbuchung = "lagerbuchung";
    public const string UrsacheManuell = "manuell";
    public const string UrsacheErstabgleich = "erstabgleich";

    /// <summary>
    /// Typkennung des Dokuments oder null, wenn es bei der Auftragsreservierung außen vor bleibt.
    /// </summary>
    /// <param name="dokumentTyp">Dokumenttyp als Beschreibung oder Enum-Name von DokumentArt.</param>
    /// <returns>Typkennung Auftrag, Auftragsbestätigung oder null.</returns>
    public static string BelegTypKennung(string dokumentTyp)
    {
        // A null or blank type counts as not taking part. Otherwise either the enum description or
        // the enum name is accepted, ignoring case.
        var wert = (dokumentTyp ?? string.Empty).Trim();
        if (wert.Length == 0) { return null; }
        if (Passt(wert, DokumentArt.Auftrag)) { return TypAuftrag; }
        return Passt(wert, DokumentArt.Auftragsbestaetigung) ? TypAuftragsbestaetigung : null;
    }

    /// <summary>
    /// Ob der Beleg im aktuellen Zustand Ware reserviert, und falls nicht, freigegeben.
    /// </summary>
    /// <param name="beleg">Auftrag oder Auftragsbestätigung mit Statusspiegeln.</param>
    /// <returns>Aktiv und, im inaktiven Fall, Kennung des Grunds.</returns>
    public static (bool Aktiv, string Grund) Zustand(Dokument beleg)
    {
        ArgumentNullException.ThrowIfNull(beleg);
        AuftragBearbeitungsstatus bearbeitung;
        AuftragAbschlussart abschluss;
        // Mirrored status fields take precedence over the free-text status. A missing completion
        // type then counts as the enum default. Only in the free-text branch does the parsed
        // completion type fill a missing mirror.
        if (beleg.AuftragBearbeitungsstatus is { } gespiegelt)
        {
            bearbeitung = gespiegelt;
            abschluss = beleg.AuftragAbschlussart.GetValueOrDefault();
        }
        else
        {
            // Freitext, der sich nicht verlustfrei auf die Statusspiegel abbilden lässt, gibt den Beleg frei.
            var text = beleg.DokumentStatus?.Trim();
            // A status text that does not map onto the status mirrors and back to itself
            // (case-insensitive, after trimming) cannot be judged reliably, so the document
            // releases its reservation with "status_unbekannt". An empty or missing text skips
            // this check and is parsed directly.
            if (!string.IsNullOrEmpty(text) && !LaeuftRund(text)) { return (false, GrundStatusUnbekannt); }
            var (wA, _, wC) = AuftragStatusSpiegel.AusFreitext(text);
            bearbeitung = wA;
            abschluss = beleg.AuftragAbschlussart ?? wC;
        }
        // The order of the checks decides which reason is reported. Cancellation wins over
        // completion, and completion wins over draft, so a cancelled draft reports "storniert".
        if (beleg.Storniert || abschluss is AuftragAbschlussart.Abgebrochen or AuftragAbschlussart.Verschrottet)
        { return (false, GrundStorniert); }
        if (bearbeitung == AuftragBearbeitungsstatus.Abgeschlossen || abschluss == AuftragAbschlussart.Erfolgreich)
        { return (false, GrundAbgeschlossen); }
        if (bearbeitung == AuftragBearbeitungsstatus.Entwurf) { return (false, GrundEntwurf); }
        // An active document carries an empty reason.
        return (true, "");
    }

    /// <summary>
    /// Ob die Position einen Reservierungsbedarf auslösen kann.
    /// </summary>
    /// <param name="position">Position des gelesenen Belegs.</param>
    /// <returns>True, wenn die Position physische Ware vorsieht und vom Beleg-Abgleich gepflegt wird.</returns>
    public static bool IstReservierbar(DokumentPositionSnapshot position)
    {
        if (position is null || position.ProduktID <= 0) { return false; }
        if (!LieferscheinTeillieferung.IstLieferbareAuftragsposition(position)) { return false; }
        // Dienstleistungen reservieren keine physische Ware. Unterpositionen verweisen über die QuellPositionId auf eine andere Position und reservieren deshalb selbst nicht.
        if (string.Equals(position.ArtikelTyp?.Trim(), "Dienstleistung", StringComparison.OrdinalIgnoreCase)) { return false; }
        var quelle = position.QuellPositionId?.Trim();
        // A position whose source ID equals its own ID is treated as a top-level position and
        // still reserves. Both IDs are compared after trimming, and the comparison is
        // case-sensitive.
        return string.IsNullOrEmpty(quelle) || string.Equals(quelle, position.PositionId?.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Stabiler Positionsschlüssel: die eigene PositionID, sonst der effektive Positionsschlüssel des gespeicherten Belegs oder – ohne Beleg-ID – Typkennung, Belegnummer und Positionsindex.
    /// </summary>
    public static string Schluessel(string typKennung, string belegNummer, int belegId, DokumentPositionSnapshot position, int index)
    {
        // The own PositionID wins over every derived key. A key derived from the index changes
        // when positions are reordered.
        var positionId = position.PositionId?.Trim();
        if (!string.IsNullOrEmpty(positionId)) { return positionId; }
        // Without a stored document ID (0 or negative), the key is built from type, number and
        // index. For example, order 1234, position 2 gives "Auftrag#1234#POS2".
        return belegId > 0 ? LieferscheinTeillieferung.EffektiverPositionsKey(belegId, position, index) : $"{typKennung}#{belegNummer}#POS{index}";
    }

    /// <summary>
    /// Abgleich eines gelesenen Belegs (Auftrag oder Auftragsbestätigung) samt Positionen; null, wenn die Art oder Nummer sie nicht auswählt.
    /// </summary>
    /// <param name="beleg">Gelesener Beleg mit Spiegeln.</param>
    /// <param name="firmaId">Firma des Belegs.</param>
    /// <param name="vorgangId">Vorgangskennung des Abgleichslaufs.</param>
    /// <param name="ursache">Protokollkennung des Aufrufers.</param>
    /// <param name="benutzerId">Aufrufer oder null bei automatischem Abgleich.</param>
    /// <param name="benutzerName">Anzeigename des Aufrufers.</param>
    /// <param name="geliefertStart">Bereits gelieferte Menge je Positionsschlüssel; null oder ein fehlender Schlüssel ergibt 0.</param>
    /// <param name="erzwungenInaktiv">Wenn gesetzt, wird der Beleg unabhängig von Status, Abschluss und Storniert mit diesem Grund freigegeben.</param>
    /// <returns>Abgleich oder null.</returns>
    public static ReservierungsAbgleichAuftrag BaueAbgleich(Dokument beleg, int firmaId, Guid vorgangId, string ursache, Guid? benutzerId, string benutzerName, IReadOnlyDictionary<string, decimal> geliefertStart = null, string erzwungenInaktiv = null)
    {
        ArgumentNullException.ThrowIfNull(beleg);
        var typKennung = BelegTypKennung(beleg.DokumentTyp);
        // Documents of other types and documents without a positive number are not reconciled at
        // all. The caller receives null.
        if (typKennung is null || beleg.Nr <= 0) { return null; }
        // The invariant culture keeps the document number free of group separators, so keys and
        // lookups match on every machine.
        var belegNummer = beleg.Nr.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A forced reason overrides the state check completely, including cancellation and
        // completion.
        var (aktiv, grund) = erzwungenInaktiv is null ? Zustand(beleg) : (false, erzwungenInaktiv);
        var positionen = new List<ReservierungsPositionsBedarf>();
        var belegt = new HashSet<string>(StringComparer.Ordinal);
        // A missing position list gives a reconciliation with no positions. This is not null, so
        // the document is still reconciled and can release its reservation.
        var quelle = beleg.Positionen ?? new List<DokumentPositionSnapshot>();
        for (var i = 0; i < quelle.Count; i++)
        {
            var pos = quelle[i];
            if (!IstReservierbar(pos)) { continue; }
            // The index is the position in the full list, counted before non-reservable positions
            // are skipped. Keys and indices therefore stay the same when other positions change
            // their reservability.
            var schluessel = Schluessel(typKennung, belegNummer, beleg.ID, pos, i);
            // Two reservable positions can produce the same key, for example the same PositionID
            // copied into two lines. The second one then gets its index appended ("A7" becomes
            // "A7#3"), so every demand in one reconciliation has a distinct key. The lookup of
            // already delivered quantities below uses this final key.
            if (!belegt.Add(schluessel)) { schluessel = $"{schluessel}#{i}"; belegt.Add(schluessel); }
            // Negative quantities are clamped to a demand of 0. The raw quantity is still passed
            // along next to the stock quantity.
            var menge = Math.Max(0, LagerMengenRegel.ZuLagerMenge(pos.Anzahl));
            positionen.Add(new ReservierungsPositionsBedarf(
                schluessel, i, pos.ProduktID, pos.Anzahl, menge,
                pos.LagerortVorgabeId is > 0 ? pos.LagerortVorgabeId : null,
                geliefertStart is not null && geliefertStart.TryGetValue(schluessel, out var g) ? Math.Max(0m, g) : 0m));
        }
        return new ReservierungsAbgleichAuftrag
        {
            FirmaId = firmaId, BelegTyp = typKennung, BelegNummer = belegNummer,
            BelegId = beleg.ID <= 0 ? null : beleg.ID, BelegDatumUtc = beleg.Datum == default ? null : beleg.Datum,
            Aktiv = aktiv, InaktivGrund = aktiv ? "" : grund,
            VorgangId = vorgangId, Ursache = ursache ?? "", BenutzerId = benutzerId, BenutzerName = benutzerName ?? "",
            Positionen = positionen
        };
    }

    /// <summary>
    /// Freigabe eines gelöschten Belegs ohne Zustandsprüfung und ohne Positionen.
    /// </summary>
    public static ReservierungsAbgleichAuftrag BaueFreigabe(string dokumentTyp, int nr, int firmaId, Guid vorgangId, string ursache, Guid? benutzerId, string benutzerName)
    {
        var typKennung = BelegTypKennung(dokumentTyp);
        // The same selection applies as when building a reconciliation. Without a valid type or
        // number there is nothing to release.
        if (typKennung is null || nr <= 0) { return null; }
        return new ReservierungsAbgleichAuftrag
        {
            FirmaId = firmaId, BelegTyp = typKennung, BelegNummer = nr.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Aktiv = false, InaktivGrund = GrundGeloescht,
            VorgangId = vorgangId, Ursache = ursache ?? "", BenutzerId = benutzerId, BenutzerName = benutzerName ?? ""
        };
    }

    private static bool LaeuftRund(string text)
    {
        var (wA, wF, wC) = AuftragStatusSpiegel.AusFreitext(text);
        return string.Equals(AuftragStatusSpiegel.Berechne(wA, wF, wC), text.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool Passt(string typ, DokumentArt art) =>
        string.Equals(typ, art.GetDescription(), StringComparison.OrdinalIgnoreCase)
        || string.Equals(typ, art.ToString(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Abgleichsauftrag der Auftragsreservierung: ein Beleg samt beanspruchten Positionen.
/// </summary>
public sealed class ReservierungsAbgleichAuftrag
{
    public int FirmaId { get; init; }
    public string BelegTyp { get; init; } = "";
    public string BelegNummer { get; init; } = "";
    public int? BelegId { get; init; }
    public DateTime? BelegDatumUtc { get; init; }
    public bool Aktiv { get; init; }
    public string InaktivGrund { get; init; } = "";
    public Guid VorgangId { get; init; }
    public string Ursache { get; init; } = "";
    public Guid? BenutzerId { get; init; }
    public string BenutzerName { get; init; } = "";
    /// <summary>
    /// Defaults to an empty list, so a release without positions never carries null.
    /// </summary>
    public IReadOnlyList<ReservierungsPositionsBedarf> Positionen { get; init; } =
        Array.Empty<ReservierungsPositionsBedarf>();
}
