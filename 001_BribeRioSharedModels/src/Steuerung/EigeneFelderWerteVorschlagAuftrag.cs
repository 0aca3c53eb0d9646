using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>Server→Wawi: Der Server bittet um Eintragung Eigener Felder.
///        Die Wawi quittiert mit einem EigeneFelderVorschlagAntwort.</summary>
public sealed record EigeneFelderWerteVorschlagAuftrag
{
    public string VorschlagId { get; init; } = "";
    /// <summary>
    /// Same "Produkte" default as the Lese-Auftrag; the answer's Modul defaults to empty instead.
    /// </summary>
    public string Modul { get; init; } = "Produkte";
    public IReadOnlyList<EigenerFeldwertVorschlag> Eintraege { get; init; } = [];
    /// <summary>Freitext zum Anlass.</summary>
    public string Anlass { get; init; } = "";
}
