namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>Eine Eingangsrechnung als DATEV-Buchungssatz.</summary>
/// <remarks>
/// <see cref="Konto"/>, <see cref="Gegenkonto"/>, <see cref="BuSchluessel"/>, <see cref="Kost1"/>,
/// <see cref="Kost2"/> sind bereits mandantenspezifisch aufgelöst.
/// </remarks>
public sealed record DatevBuchung(
    int BelegId,
    /// <summary>Positiv — Vorzeichen trägt <see cref="SollHaben"/>.</summary>
    decimal Umsatz,
    DatevSollHaben SollHaben,
    /// <summary>Sachkonto dieser Zeile.</summary>
    string Konto,
    /// <summary>Gegenkonto.</summary>
    string Gegenkonto,
    string? BuSchluessel,
    DateTime Belegdatum,
    /// <summary>Rechnungsnummer (Belegfeld 1).</summary>
    string? Belegfeld1,
    /// <summary>Buchungstext.</summary>
    string? Buchungstext,
    string? Kost1,
    string? Kost2)
{
    /// <summary>Unveränderter Belegfeld-1-Wert der Ursprungsrechnung, Default leer.</summary>
    public string? BelegfeldOriginal { get; init; } = "";

    /// <summary>Anzeige-Text der Belegnummer, Default leer.</summary>
    public string? BelegAnzeige { get; init; } = "";

    /// <summary>Beleglink zur Buchung, Default leer.</summary>
    public string? Beleglink { get; init; } = "";
}
