using System;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Reine Abgleichslogik für den Stammdatenabgleich korrigierter Belege.
/// Die Datenzugriffsfunktionen kommen vom Aufrufer, damit diese Regeln ohne
/// Oberfläche testbar bleiben.
/// </summary>
public static class PositionsStammdatenAbgleich
{
    /// <summary>
    /// Findet das aktuelle Produkt zu einem Snapshot. Zuerst die Artikelnummer,
    /// nur danach — wenn die Nummer nichts findet — die Produktkennung.
    /// Ohne Treffer wird <c>null</c> geliefert.
    /// </summary>
    public static async Task<Produkt?> FindeDbProduktAsync(
        DokumentPositionSnapshot? snapshot,
        Func<string, Task<Produkt?>> sucheNachArtikelNr,
        Func<int, Task<Produkt?>> sucheNachProduktId)
    {
        if (snapshot == null) return null;

        // A null article number counts as empty. It is trimmed before lookup, so " A1 " is
        // searched as "A1".
        var artikelNr = (snapshot.ArtikelNr ?? "").Trim();
        if (artikelNr.Length > 0 && sucheNachArtikelNr != null)
        {
            // A hit by number wins even if the snapshot's ProduktID points to another product. A
            // miss falls through to the ID lookup.
            var nachNummer = await sucheNachArtikelNr(artikelNr);
            if (nachNummer != null) return nachNummer;
        }

        // A ProduktID of zero or below means there is no ID. A null lookup delegate skips that
        // step without error.
        if (snapshot.ProduktID > 0 && sucheNachProduktId != null)
        {
            return await sucheNachProduktId(snapshot.ProduktID);
        }

        return null;
    }

    /// <summary>
    /// Die aktuelle Typbezeichnung des Produkts hat Vorrang. Sonst ist der Typ
    /// „Dienstleistung“, wenn der Snapshot nach Stunden oder einer anderen
    /// Abrechnungseinheit abgerechnet wird, ansonsten der snapshotierte Typ
    /// oder „Produkt“. Reine Entscheidungslogik, kein UI-Zugriff.
    /// </summary>
    public static string ArtikelTyp(Produkt? dbProdukt, DokumentPositionSnapshot? snapshot)
    {
        if (!string.IsNullOrWhiteSpace(dbProdukt?.ArtikelTypString))
        {
            // The product's type is returned untrimmed, while the snapshot type below is trimmed.
            return dbProdukt!.ArtikelTypString!;
        }

        var snapshotTyp = string.IsNullOrWhiteSpace(snapshot?.ArtikelTyp)
            ? null : snapshot!.ArtikelTyp.Trim();
        var istDienstleistung = IstDienstleistungsSnapshot(snapshot, snapshotTyp);

        // Service detection overrides the stored type: a snapshot typed "Produkt" with
        // Stundenpreis 45 yields "Dienstleistung".
        if (istDienstleistung) return "Dienstleistung";
        return snapshotTyp ?? "Produkt";
    }

    /// <summary>Die Mengeneinheit des aktuellen Produkts hat Vorrang.</summary>
    public static string Einheit(Produkt? dbProdukt, DokumentPositionSnapshot? snapshot)
    {
        if (!string.IsNullOrWhiteSpace(dbProdukt?.Einheit)) return dbProdukt!.Einheit;
        if (!string.IsNullOrWhiteSpace(snapshot?.Einheit)) return snapshot!.Einheit;
        return "Stck.";
    }

    /// <summary>
    /// Ist das aktuelle Produkt eine Dienstleistung, hat seine Abrechnungseinheit
    /// Vorrang; sonst gewinnt die des Beleg-Snapshots.
    /// </summary>
    public static string AbrechnungsEinheit(Produkt? dbProdukt, DokumentPositionSnapshot? snapshot)
    {
        // The unit of a product that is not a service is used only as the last fallback below.
        if (dbProdukt?.IstDienstleistung == true
            && !string.IsNullOrWhiteSpace(dbProdukt.AbrechnungsEinheitString))
        {
            return dbProdukt.AbrechnungsEinheitString!;
        }
        if (!string.IsNullOrWhiteSpace(snapshot?.AbrechnungsEinheit))
        {
            return snapshot!.AbrechnungsEinheit;
        }
        return dbProdukt?.AbrechnungsEinheitString ?? "Stunde";
    }

    private static bool IstDienstleistungsSnapshot(DokumentPositionSnapshot? s, string? snapshotTyp)
    {
        if (string.Equals(snapshotTyp, "Dienstleistung", StringComparison.OrdinalIgnoreCase)) return true;
        if (s == null) return false;
        // Any billing unit other than "Stunde" (trimmed, case-insensitive), e.g. "Pauschale",
        // marks a service. "Stunde" alone does not.
        return s.Stundenpreis > 0m
            || s.StandardDauer > 0m
            || (!string.IsNullOrWhiteSpace(s.AbrechnungsEinheit)
                && !string.Equals(s.AbrechnungsEinheit.Trim(), "Stunde",
                    StringComparison.OrdinalIgnoreCase));
    }
}
