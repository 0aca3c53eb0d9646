using System;

namespace BribeRio.SharedModels;

public class AfAEintrag
{
    public string Bezeichnung { get; set; }
    public DateTime Kaufdatum { get; set; }
    public decimal Anschaffungswert { get; set; }

    /// <summary>Nutzungsdauer in Monaten</summary>
    public int NutzungsdauerMonate { get; set; }

    /// <summary>Jahres-AfA = Anschaffungswert / (NutzungsdauerMonate / 12)</summary>
    public decimal AbschreibungProJahr => Anschaffungswert / ((decimal)NutzungsdauerMonate / 12);

    /// <summary>Volle Monate seit Kaufdatum bis heute</summary>
    public int VerstricheneMonate => (int)((DateTime.Now - Kaufdatum).TotalDays / 30.44);

    /// <summary>Bereits abgeschriebener Betrag (kumuliert, max. = Anschaffungswert)</summary>
    public decimal BisherAbgeschrieben
        => Math.Min(VerstricheneMonate, NutzungsdauerMonate)
           * (AbschreibungProJahr / 12);

    public decimal Restwert => Anschaffungswert - BisherAbgeschrieben;
    /// <summary>
    /// Integer division truncates here. For example, 30 months gives 2 years.
    /// </summary>
    public int NutzungsdauerJahre => NutzungsdauerMonate / 12;

    public AusgabenKategorie Kategorie { get; set; }
}

public class AfAJahreswert
{
    public int Jahr { get; set; }
    public decimal Betrag { get; set; }
    public string Bezeichnung { get; set; } = "";

    /// <summary>Quellbeleg des jeweils aktiven Anlagengut-Eintrags für dieses Jahr</summary>
    public BelegModel Quelle { get; set; }
}
