using System;

namespace BribeRio.SharedModels.Statistik
{
    /// <summary>
    /// Vorzeichenrichtige Werte einer Statistik-Positionszeile und die Filter darauf. Die Beträge
    /// der Zeile tragen das Vorzeichen nicht selbst; es steht in <see cref="StatistikPositionZeile.Vorzeichen"/>.
    /// </summary>
    public static class StatistikEffektivHelper
    {
        public static decimal EffektivMenge(this StatistikPositionZeile z) => z.Vorzeichen * z.Menge;

        public static decimal EffektivNetto(this StatistikPositionZeile z) => z.Vorzeichen * z.ZeileNetto;

        public static decimal EffektivBrutto(this StatistikPositionZeile z) => z.Vorzeichen * z.ZeileBrutto;

        /// <summary>Netto abzüglich Einkauf, vorzeichenrichtig; null ohne Einkaufswert.</summary>
        public static decimal? EffektivMarge(this StatistikPositionZeile z) =>
            z.ZeileEk is { } ek ? z.Vorzeichen * (z.ZeileNetto - ek) : null;

        /// <summary>Proforma-Belege zählen nur, wenn der Filter sie einschließt.</summary>
        public static bool PasstProformaFilter(StatistikPositionZeile z, bool mitProforma) =>
            mitProforma || !(z.DokumentArt ?? "").Contains("proforma", StringComparison.OrdinalIgnoreCase);

        /// <summary>Die Zeile gehört zu einem Artikel: Produkt-Id oder Artikelnummer.</summary>
        public static bool HatProduktBezug(this StatistikPositionZeile z) =>
            z.ProduktId is > 0 || !string.IsNullOrWhiteSpace(z.ArtikelNrSnapshot);

        /// <summary>"P:" und die Produkt-Id, sonst "A:" und die Artikelnummer; leer ohne beides.</summary>
        public static string ProduktGruppenschluessel(this StatistikPositionZeile z) =>
            z.ProduktId is > 0 ? "P:" + z.ProduktId.Value
            : !string.IsNullOrWhiteSpace(z.ArtikelNrSnapshot) ? "A:" + z.ArtikelNrSnapshot.Trim().ToUpperInvariant()
            : string.Empty;

        /// <summary>Gleiche Produkt-Id oder, ersatzweise, gleiche Artikelnummer.</summary>
        public static bool PasstProduktFilter(StatistikPositionZeile z, int produktId, string? artikelNrFallback) =>
            (produktId > 0 && z.ProduktId == produktId)
            || (!string.IsNullOrWhiteSpace(artikelNrFallback)
                && string.Equals(z.ArtikelNrSnapshot?.Trim(), artikelNrFallback.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Firma, Zeitraum (ganze Tage einschließlich) und, falls gesetzt, Kategorie, Belegart,
        /// Kunde, Produkt und Benutzer.
        /// </summary>
        public static bool PasstStatistikFilter(StatistikPositionZeile z, StatistikFilter filter) =>
            z != null && filter != null
            && z.FirmaId == filter.FirmaId
            && (filter.VonDatum is not { } von || z.Rechnungsdatum.Date >= von.Date)
            && (filter.BisDatum is not { } bis || z.Rechnungsdatum.Date <= bis.Date)
            && (string.IsNullOrWhiteSpace(filter.Kategorie)
                || string.Equals(z.KategorieSnapshot, filter.Kategorie, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(filter.DokumentArt)
                || string.Equals(z.DokumentArt, filter.DokumentArt, StringComparison.OrdinalIgnoreCase))
            && (filter.KundeId is not { } kunde || z.KundeId == kunde)
            && (filter.ProduktId is not { } produkt || z.ProduktId == produkt)
            && (filter.BenutzerId is not { } benutzer || z.ErstelltVonBenutzerId == benutzer);
    }
}
