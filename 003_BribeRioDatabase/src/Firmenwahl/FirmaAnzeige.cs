using BribeRio.SharedModels;
using System.Collections.Generic;

namespace BribeRio.Database.Firmenwahl
{
    /// <summary>
    /// Genau das, was die Auswahl anzeigt — Name und Ort einer Firma.
    /// </summary>
    public sealed record FirmaAnzeige(int FirmaId, string Name, string Ort, bool EigeneFirma);

    /// <summary>
    /// Die Verbindung zwischen einer Person und einer Firma, zusammen mit dem, was von der Firma angezeigt wird.
    /// </summary>
    public sealed record FirmenMitgliedschaft(BenutzerFirma Mitglied, FirmaAnzeige Firma)
    {
        /// <summary>Der Firmenschlüssel der Verbindung — nichts daran errechnet.</summary>
        public int FirmaId => Mitglied.Firma_Id;
    }

    /// <summary>
    /// Die Frage nach der Firma: welche Firmen, und welche ist vorbelegt.
    /// </summary>
    public sealed record FirmenwahlFrage(
        FirmenwahlAnlass Anlass,
        IReadOnlyList<FirmenMitgliedschaft> Firmen,
        FirmenMitgliedschaft Vorbelegt,
        int? GeoeffneteFirmaId);
}
