/*
 * Read-only view of a web shop catalog product: shop data, SEO check result, description preview
 * and first image URL. GetFirstImageUrl is a property despite its method-style name.
 */
namespace BribeRio.SharedModels;
public interface IWebKatalogProdukt
{
    long WebId { get; }
    string WebArtikelNr { get; }
    string WebBezeichnung { get; }
    string WebBeschreibung { get; }
    decimal WebVerkaufspreisBrutto { get; }
    long? WebAnzahl { get; }
    string WebKategorie { get; }
    string WebHersteller { get; }
    string WebHerstellerNummer { get; }
    DateTime? WebErstelldatum { get; }
    DateTime? WebAenderungsdatum { get; }
    bool SeoAllOk { get; }
    string SeoStatusText { get; }
    string BeschreibungPreview { get; }
    string GetFirstImageUrl { get; }
}
