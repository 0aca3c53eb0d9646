/*
 * Three immutable data shapes for working out whom an invoice is addressed to. The first is a
 * profile of identifying data: names, address, tax ids, IBAN, mailboxes and domains. The second
 * holds the features read from one document and mail, including an AI guess and learned values.
 * The third is the resulting verdict with reasoning and hints.
 */
namespace BribeRio.SharedModels.RechnungsRadar;

public sealed class AdressatenProfil
{
    /// <summary>
    /// True when the profile has at least one identifier: any name, a VAT id, a tax number, or
    /// street and postal code together. A street without a postal code does not count, and Ort and
    /// Iban are never considered.
    /// </summary>
    public bool HatKennungen => Namen.Count > 0 || UstId.Length > 0 || Steuernummer.Length > 0
                                 || (Strasse.Length > 0 && Postleitzahl.Length > 0);
    public IReadOnlyList<string> Namen { get; init; } = [];
    public string Strasse { get; init; } = "";
    public string Postleitzahl { get; init; } = "";
    public string Ort { get; init; } = "";
    public string UstId { get; init; } = "";
    public string Steuernummer { get; init; } = "";
    public string Iban { get; init; } = "";
    public IReadOnlyList<string> EigenePostfaecher { get; init; } = [];
    public IReadOnlyList<string> EigeneDomaenen { get; init; } = [];
    public IReadOnlyList<string> Hinweise { get; init; } = [];
}

public sealed class AdressatenMerkmale
{
    public string? Text { get; init; }
    public string? EmpfaengerText { get; init; }
    public string? AusstellerText { get; init; }
    public IReadOnlyList<string> MailEmpfaenger { get; init; } = [];
    public string? AusstellerDomaene { get; init; }
    public RadarAdressat KiAdressat { get; init; }
    public string? KiBegruendung { get; init; }
    public string? GelernteAusstellerDomaene { get; init; }
    public string? GelernterEmpfaenger { get; init; }
    public string? GelernteKundennummer { get; init; }
}

public sealed class AdressatenUrteil
{
    public RadarAdressat Adressat { get; init; }
    public bool Abgeleitet { get; init; }
    public string Begruendung { get; init; } = "";
    public IReadOnlyList<string> Hinweise { get; init; } = [];
}
