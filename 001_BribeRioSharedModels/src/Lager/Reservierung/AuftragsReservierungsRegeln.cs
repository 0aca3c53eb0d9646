/*
 * Turns an order or order confirmation into a stock reservation reconciliation request. The
 * document type is mapped to a fixed type code, the document's state decides whether its
 * reservations stay active or why not, and each stockable line becomes a demand entry under a key
 * that is unique within the document. BaueAbgleich drives this by calling BelegTypKennung,
 * Zustand, IstReservierbar and Schluessel in turn. BaueFreigabe builds a line-free request marked
 * inactive for a deleted document.
 */
using System.Globalization;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.EnumExtensions;
using BribeRio.SharedModels.Services;

namespace BribeRio.SharedModels.Lager.Reservierung;

public static class AuftragsReservierungsRegeln
{
    /// <summary>
    /// The two type codes are the only values BelegTypKennung returns, and they end up in BelegTyp
    /// of every request built here.
    /// </summary>
    public const string TypAuftrag = "Auftrag";
    public const string TypAuftragsbestaetigung = "Auftragsbestaetigung";

    /// <summary>
    /// Reasons written to InaktivGrund: Zustand yields the first four, and BaueFreigabe uses
    /// GrundGeloescht.
    /// </summary>
    public const string GrundEntwurf = "entwurf";
    public const string GrundStorniert = "storniert";
    public const string GrundAbgeschlossen = "abgeschlossen";
    public const string GrundStatusUnbekannt = "status_unbekannt";
    public const string GrundGeloescht = "geloescht";

    /// <summary>
    /// Cause codes; the builders copy the given ursache into the request unchanged, turning null
    /// into an empty string.
    /// </summary>
    public const string UrsacheAuftragGespeichert = "auftrag_gespeichert";
    public const string UrsacheZustandGeaendert = "zustand_geaendert";
    public const string UrsacheImport = "import";
    public const string UrsacheBelegGeloescht = "beleg_geloescht";
    public const string UrsacheRechnungGebucht = "rechnung_gebucht";
    public const string UrsacheRechnungStorniert = "rechnung_storniert";
    public const string UrsacheRechnungGeloescht = "rechnung_geloescht";
    public const string UrsacheSchlussrechnungGebucht = "schlussrechnung_gebucht";
    public const string UrsacheSchlussrechnungStorniert = "schlussrechnung_storniert";
    public const string UrsacheSchlussrechnungGeloescht = "schlussrechnung_geloescht";
    public const string UrsacheRueckgabeGebucht = "rueckgabe_gebucht";
    public const string UrsacheWareneingang = "wareneingang";
    public const string UrsacheLagerbuchung = "lagerbuchung";
    public const string UrsacheManuell = "manuell";
    public const string UrsacheErstabgleich = "erstabgleich";
    public const string UrsacheArtikelGeloescht = "artikel_geloescht";

    /// <summary>
    /// Input is trimmed and matched case-insensitively by Passt against the enum's description or
    /// name. Empty or unmatched input gives null, which both builders treat as not reservable and
    /// answer with null.
    /// </summary>
    public static string? BelegTypKennung(string? dokumentTyp)
    {
        var typ = (dokumentTyp ?? string.Empty).Trim();
        if (typ.Length == 0)
            return null;
        if (Passt(typ, DokumentArt.Auftrag))
            return TypAuftrag;
        if (Passt(typ, DokumentArt.Auftragsbestaetigung))
            return TypAuftragsbestaetigung;
        return null;
    }

    /// <summary>
    /// A structured processing status wins, with a missing closing kind read as its default. Only
    /// without it is the free-text DokumentStatus parsed.
    /// </summary>
    public static (bool Aktiv, string InaktivGrund) Zustand(Dokument beleg)
    {
        ArgumentNullException.ThrowIfNull(beleg);

        AuftragBearbeitungsstatus bearbeitung;
        AuftragAbschlussart abschluss;
        if (beleg.AuftragBearbeitungsstatus is { } status)
        {
            bearbeitung = status;
            abschluss = beleg.AuftragAbschlussart.GetValueOrDefault();
        }
        else
        {
            // Non-empty free text that does not survive the parse-and-rebuild round trip in
            // LaeuftRund is not interpreted; the document goes inactive with GrundStatusUnbekannt.
            // Null or blank text skips this check and is parsed as is.
            var freitext = beleg.DokumentStatus?.Trim();
            if (!string.IsNullOrEmpty(freitext) && !LaeuftRund(freitext))
                return (false, GrundStatusUnbekannt);
            var (b, _, a) = AuftragStatusSpiegel.AusFreitext(freitext);
            bearbeitung = b;
            // An explicit closing kind on the document overrides the one parsed from the free
            // text.
            abschluss = beleg.AuftragAbschlussart ?? a;
        }

        // The order of checks sets priority: cancelled (including partly cancelled) beats
        // completed, which beats draft. A document that is both cancelled and completed therefore
        // reports "storniert".
        if (beleg.Storniert
            || abschluss == AuftragAbschlussart.Storniert
            || abschluss == AuftragAbschlussart.Teilstorniert)
            return (false, GrundStorniert);

        if (bearbeitung == AuftragBearbeitungsstatus.Abgeschlossen
            || abschluss == AuftragAbschlussart.Erfolgreich)
            return (false, GrundAbgeschlossen);

        if (bearbeitung == AuftragBearbeitungsstatus.Entwurf)
            return (false, GrundEntwurf);

        // Active results carry an empty reason.
        return (true, "");
    }

    /// <summary>
    /// Null lines, lines without a positive product id, lines LieferscheinTeillieferung does not
    /// consider deliverable, and service articles ("Dienstleistung", trimmed, any case) never
    /// reserve stock.
    /// </summary>
    public static bool IstReservierbar(DokumentPositionSnapshot position)
    {
        if (position == null || position.ProduktID <= 0)
            return false;
        if (!LieferscheinTeillieferung.IstLieferbareAuftragsposition(position))
            return false;
        if (string.Equals(position.ArtikelTyp?.Trim(), "Dienstleistung", StringComparison.OrdinalIgnoreCase))
            return false;

        // A line with a source position id counts only if that id equals its own position id
        // (trimmed, ordinal). For example, source "P7" on position "P7" is kept, while source "P3"
        // on position "P7" is skipped.
        var quelle = position.QuellPositionId?.Trim();
        if (!string.IsNullOrEmpty(quelle))
            return string.Equals(quelle, position.PositionId?.Trim(), StringComparison.Ordinal);

        return true;
    }

    /// <summary>
    /// Key priority: the line's own trimmed position id. Otherwise, for an unsaved document (id ≤
    /// 0), a synthetic key such as "Auftrag#42#POS3". Otherwise the key from
    /// EffektiverPositionsKey.
    /// </summary>
    public static string Schluessel(string typKennung, string belegNummer, int belegId, DokumentPositionSnapshot position, int index)
    {
        var positionId = position.PositionId?.Trim();
        if (!string.IsNullOrEmpty(positionId))
            return positionId;

        if (belegId <= 0)
            return $"{typKennung}#{belegNummer}#POS{index}";

        return LieferscheinTeillieferung.EffektiverPositionsKey(belegId, position, index);
    }

    /// <summary>
    /// Returns null for an unrecognised type or a number ≤ 0. A non-null erzwungenInaktiv replaces
    /// Zustand and makes the request inactive with that reason. geliefertStart maps line keys to
    /// quantities already delivered; missing keys give 0 and negative values are raised to 0.
    /// </summary>
    public static ReservierungsAbgleichAuftrag? BaueAbgleich(
        Dokument beleg,
        int firmaId,
        Guid vorgangId,
        string ursache,
        Guid? benutzerId,
        string? benutzerName,
        IReadOnlyDictionary<string, decimal>? geliefertStart = null,
        string? erzwungenInaktiv = null)
    {
        ArgumentNullException.ThrowIfNull(beleg);

        var typKennung = BelegTypKennung(beleg.DokumentTyp);
        if (typKennung == null || beleg.Nr <= 0)
            return null;

        var belegNummer = beleg.Nr.ToString(CultureInfo.InvariantCulture);
        var (aktiv, grund) = erzwungenInaktiv == null ? Zustand(beleg) : (false, erzwungenInaktiv);

        var positionen = new List<ReservierungsPositionsBedarf>();
        var verwendeteSchluessel = new HashSet<string>(StringComparer.Ordinal);
        // A null line list still yields a request, just with no lines. Inactive documents keep
        // their lines too; only Aktiv and InaktivGrund differ.
        var belegPositionen = beleg.Positionen ?? new List<DokumentPositionSnapshot>();
        for (var index = 0; index < belegPositionen.Count; index++)
        {
            var position = belegPositionen[index];
            if (!IstReservierbar(position))
                continue;

            var schluessel = Schluessel(typKennung, belegNummer, beleg.ID, position, index);
            // A repeated key gets its index appended, e.g. a second line keyed "A" at index 4
            // becomes "A#4".
            if (!verwendeteSchluessel.Add(schluessel))
            {
                schluessel = $"{schluessel}#{index}";
                verwendeteSchluessel.Add(schluessel);
            }

            // The target is the line quantity converted by ZuLagerMenge and floored at 0, so
            // negative lines demand nothing. The raw Anzahl is passed alongside.
            var soll = Math.Max(0, LagerMengenRegel.ZuLagerMenge(position.Anzahl));
            // A storage location preset passes through only when positive. The delivered lookup
            // uses the final, possibly suffixed, key.
            positionen.Add(new ReservierungsPositionsBedarf(
                schluessel,
                index,
                position.ProduktID,
                position.Anzahl,
                soll,
                position.LagerortVorgabeId is { } vorgabe && vorgabe > 0 ? vorgabe : null,
                geliefertStart != null && geliefertStart.TryGetValue(schluessel, out var geliefert)
                    ? Math.Max(0m, geliefert)
                    : 0m));
        }

        // An unsaved id (≤ 0) and a default date become null, and InaktivGrund is emptied whenever
        // the request is active.
        return new ReservierungsAbgleichAuftrag
        {
            FirmaId = firmaId,
            BelegTyp = typKennung,
            BelegNummer = belegNummer,
            BelegId = beleg.ID > 0 ? beleg.ID : null,
            BelegDatumUtc = beleg.Datum == default ? null : beleg.Datum,
            Aktiv = aktiv,
            InaktivGrund = aktiv ? "" : grund,
            VorgangId = vorgangId,
            Ursache = ursache ?? "",
            BenutzerId = benutzerId,
            BenutzerName = benutzerName ?? "",
            Positionen = positionen,
        };
    }

    /// <summary>
    /// Returns null under the same rule as BaueAbgleich. Otherwise it sets no lines, no document id
    /// and no date, and is always inactive with GrundGeloescht.
    /// </summary>
    public static ReservierungsAbgleichAuftrag? BaueFreigabe(
        string dokumentTyp,
        int nr,
        int firmaId,
        Guid vorgangId,
        string? ursache,
        Guid? benutzerId,
        string? benutzerName)
    {
        var typKennung = BelegTypKennung(dokumentTyp);
        if (typKennung == null || nr <= 0)
            return null;

        return new ReservierungsAbgleichAuftrag
        {
            FirmaId = firmaId,
            BelegTyp = typKennung,
            BelegNummer = nr.ToString(CultureInfo.InvariantCulture),
            Aktiv = false,
            InaktivGrund = GrundGeloescht,
            VorgangId = vorgangId,
            Ursache = ursache ?? "",
            BenutzerId = benutzerId,
            BenutzerName = benutzerName ?? "",
        };
    }

    /// <summary>
    /// Parses the text into its three parts, rebuilds it with Berechne, and compares the result
    /// case-insensitively with the trimmed input. Zustand calls this only with non-empty text.
    /// </summary>
    private static bool LaeuftRund(string? text)
    {
        var (bearbeitung, fortschritt, abschluss) = AuftragStatusSpiegel.AusFreitext(text);
        var rund = AuftragStatusSpiegel.Berechne(bearbeitung, fortschritt, abschluss);
        return string.Equals(rund, text!.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Either the enum's description or its plain name is accepted.
    /// </summary>
    private static bool Passt(string typ, DokumentArt art)
    {
        return string.Equals(typ, art.GetDescription(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(typ, art.ToString(), StringComparison.OrdinalIgnoreCase);
    }
}
