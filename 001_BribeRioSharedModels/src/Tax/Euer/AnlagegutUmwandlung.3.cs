namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Warum ein Anlagegut keine AfA-Zeile wird.
/// </summary>
public enum AnlagegutUmwandlungsGrund
{
    Umwandelbar = 0,
    KeinAnlagegut = 1,

    /// <summary>Gehört in den Sammelposten und wird nicht einzeln verlegt.</summary>
    GehoertInSammelposten = 2,

    /// <summary>
    /// Methode, für die der Rechner keine Formel hat — oder die Methode fehlt ganz.
    /// </summary>
    MethodeNichtRechenbar = 3,

    /// <summary>
    /// Der Abgang liegt vor dem Beginn, oder ein Abgangserlös steht ohne Abgangsdatum.
    /// </summary>
    AbgangUnbrauchbar = 4,

    NutzungsdauerUnbrauchbar = 5,
    BetrieblicherAnteilUnbrauchbar = 6,
    BemessungsgrundlageUnbrauchbar = 7,
    GwgGrenzeNichtHinterlegt = 8,
    GwgUeberDerGrenze = 9,

    /// <summary>Privatvermögen: kein Vorgang des Anlagenmodells.</summary>
    Privatvermoegen = 10,
    DegressivAusserhalbFenster = 11,
    DegressivSatzUnzulaessig = 12,
    ElektrofahrzeugAusserhalbFenster = 13,
    SteuerdatenUnbrauchbar = 14,
}

/// <summary>
/// Ergebnis der Überführung. <see cref="Gut"/> ist nur bei <see cref="Gelungen"/> gesetzt.
/// </summary>
public sealed class AnlagegutUmwandlungsErgebnis
{
    public AfaAnlagegut? Gut { get; init; }
    public AnlagegutUmwandlungsGrund Grund { get; init; } = AnlagegutUmwandlungsGrund.Umwandelbar;

    /// <summary>
    /// Alles außer einer gelungenen Umwandlung oder dem Sammelposten ist ein Mangel.
    /// </summary>
    public bool IstMangel => Grund is not (AnlagegutUmwandlungsGrund.Umwandelbar
                                           or AnlagegutUmwandlungsGrund.GehoertInSammelposten);

    public bool Gelungen => Grund == AnlagegutUmwandlungsGrund.Umwandelbar && Gut != null;

    /// <summary>
    /// Das überführte Gut trägt ein Abgangsdatum.
    /// </summary>
    public bool IstAbgegangen => Gut?.AbgangDatum.HasValue == true;
}

