using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>Ein bereits bestehendes Dokument (eine Bestellung kann mehrere Ausgaben haben).</summary>
public sealed class VorhandenerBeleg
{
    /// <summary>
    /// Identifies the stored document; it is handed back as VorhandenesDokumentId when the latest
    /// version is regenerated instead of filed again.
    /// </summary>
    public int DokumentId { get; init; }
    public int DruckVersion { get; init; }
}

/// <summary>Das Ergebnis der Planung: darf ein Dokument ausgestellt werden, und welche Version?</summary>
public sealed class BestellDokumentPlan
{
    public bool DarfAusstellen { get; init; }

    /// <summary>Die Versionsnummer des Dokuments, das jetzt erzeugt wuerde.</summary>
    public int DruckVersion { get; init; }

    /// <summary>
    /// <c>true</c>: es wird ein NEUES Dokument angelegt. <c>false</c>: die letzte Ausgabe
    /// wird erneut erzeugt, nicht doppelt in die Akte gelegt.
    /// </summary>
    public bool NeueVersion { get; init; }

    /// <summary>Das bereits vorhandene Dokument derselben Fassung (nur bei <c>NeueVersion=false</c>).</summary>
    public int? VorhandenesDokumentId { get; init; }

    /// <summary>Der Uebersetzungsschluessel fuer den Grund der Ablehnung.</summary>
    public string AblehnungsSchluessel { get; init; } = "";

    public static BestellDokumentPlan Nein(string schluessel) => new()
    {
        DarfAusstellen = false,
        AblehnungsSchluessel = schluessel
    };
}

/// <summary>
/// Die Regel fuer das Bestell-PDF — als reine Funktion, damit sie sich
/// ohne Datenbank pruefen laesst.
/// </summary>
public static class BestellungDokumentPlaner
{
    /// <summary>
    /// Nachweis-geschuetzt: eine Bestellung in diesem Zustand wurde bereits nach aussen gegeben;
    /// ein erneutes Ausstellen legt daher eine neue Version an, statt die letzte zu ersetzen.
    /// </summary>
    public static bool IstNachweisGeschuetzt(EinkaufBestellStatus status) => status switch
    {
        EinkaufBestellStatus.Ausgestellt
        or EinkaufBestellStatus.TeilweiseGeliefert
        or EinkaufBestellStatus.Geliefert
        or EinkaufBestellStatus.Zugestellt
        or EinkaufBestellStatus.Reklamation
            => true,
        _ => false
    };

    public static BestellDokumentPlan Plane(
        EinkaufBestellStatus status,
        int anzahlPositionen,
        decimal bruttoSumme,
        IEnumerable<VorhandenerBeleg>? vorhandene = null)
    {
        // A cancelled order never gets a document, even when it has positions or an earlier
        // version exists.
        if (status == EinkaufBestellStatus.Storniert)
            return BestellDokumentPlan.Nein("Purchasing.Validation.Document.CancelledOrder");

        // Ohne Positionen und ohne Betrag gibt es nichts zu drucken.
        if (anzahlPositionen <= 0 && bruttoSumme <= 0m)
            return BestellDokumentPlan.Nein("Purchasing.Validation.Document.NothingToPrint");

        // Null entries are dropped, so a list holding only nulls counts as no document and starts
        // at version 1.
        var liste = (vorhandene ?? Array.Empty<VorhandenerBeleg>()).Where(b => b != null).ToList();
        if (liste.Count == 0)
            return new BestellDokumentPlan { DarfAusstellen = true, DruckVersion = 1, NeueVersion = true };

        // Es zaehlt IMMER die JUENGSTE Nummer — nicht das, was gerade oben in der Akte steht.
        var juengste = liste.OrderByDescending(b => b.DruckVersion).First();

        // Once the order has gone out, the old version stays as evidence; with versions 1 and 3 on
        // file the next one is 4.
        if (IstNachweisGeschuetzt(status))
        {
            return new BestellDokumentPlan
            {
                DarfAusstellen = true,
                DruckVersion = juengste.DruckVersion + 1,
                NeueVersion = true
            };
        }

        // Before the order goes out, the latest version is rebuilt under its own number and
        // document id, so no second copy lands in the file.
        return new BestellDokumentPlan
        {
            DarfAusstellen = true,
            DruckVersion = juengste.DruckVersion,
            NeueVersion = false,
            VorhandenesDokumentId = juengste.DokumentId
        };
    }
}
