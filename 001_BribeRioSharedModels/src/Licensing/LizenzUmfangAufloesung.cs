using BribeRio.SharedModels.Licensing.Dtos;
using System;

namespace BribeRio.SharedModels.Licensing
{
    /// <summary>
    /// Rechenregeln, wie die Anzeige des Lizenzumfangs aus den Lizenzdaten und dem
    /// aufgeloesten Tarif zusammengesetzt wird. Bewusst frei von der Oberflaeche, damit
    /// sie geprueft werden kann.
    /// </summary>
    public static class LizenzUmfangAufloesung
    {
        /// <summary>
        /// Der Anzeigename kommt aus den Paketregeln. Fehlt der Tarif oder ist er
        /// individuell, werden keine Preise angegeben und der Umfang gilt als individuell.
        /// </summary>
        public static LizenzUmfangDto Aufloesen(
            string? licenseType,
            int maxBenutzer,
            int maxDevices,
            DateTime? expiresAt,
            int aktiveGeraete,
            bool tarifGefunden,
            string? anzeigename,
            decimal grundpreisMonatlich,
            int inklusiveBenutzer,
            decimal preisJeWeiteremBenutzer,
            string? waehrung,
            bool tarifIstIndividuell) => new()
        {
            LicenseType = licenseType ?? string.Empty,
            Anzeigename = PaketFunktionsRegeln.Anzeigename(licenseType ?? string.Empty, anzeigename),
            MaxBenutzer = Math.Max(0, maxBenutzer),
            MaxDevices = Math.Max(0, maxDevices),
            AktiveGeraete = Math.Max(0, aktiveGeraete),
            ExpiresAt = expiresAt,
            GrundpreisMonatlich = (tarifIstIndividuell || !tarifGefunden) ? 0m : grundpreisMonatlich,
            InklusiveBenutzer = (tarifIstIndividuell || !tarifGefunden) ? 0 : Math.Max(0, inklusiveBenutzer),
            PreisJeWeiteremBenutzer = (tarifIstIndividuell || !tarifGefunden) ? 0m : preisJeWeiteremBenutzer,
            Waehrung = string.IsNullOrWhiteSpace(waehrung) ? "EUR" : waehrung,
            IstIndividuell = tarifIstIndividuell || !tarifGefunden,
        };
    }
}
