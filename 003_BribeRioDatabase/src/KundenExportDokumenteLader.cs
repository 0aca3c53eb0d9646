/*
 * Collects all documents by keyset paging. The caller's delegate receives the highest ID seen so
 * far, starting at 0, and returns the next page. An empty page ends the loop.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>Lädt Dokumente seitenweise nach ID mit einer festen Spaltenauswahl.</summary>
public static class KundenExportDokumenteLader
{
    public const string Spalten = "id,firma_id,KundeId,Nr,DokumentTyp,DokumentStatus,Datum,Netto,Brutto,Storniert,KorrekturRichtung,CorrectionMetadataJson";

    public static async Task<List<Dokument>> LadeAlleAsync(Func<int, Task<List<Dokument>>> seiteNachId)
    {
        var alle = new List<Dokument>();
        var letzteId = 0;
        while (true)
        {
            var seite = await seiteNachId(letzteId);
            if (seite.Count == 0) return alle;
            var letzteSeiteId = seite.Max(dokument => dokument.ID);
            // Guards against a page that does not advance, which would otherwise loop forever. For
            // example, if pages end at IDs 50 and then 50 again, this throws.
            if (letzteSeiteId <= letzteId)
                throw new InvalidOperationException("Die Dokumenthistorie konnte nicht vollständig geladen werden.");
            alle.AddRange(seite);
            letzteId = letzteSeiteId;
        }
    }
}
