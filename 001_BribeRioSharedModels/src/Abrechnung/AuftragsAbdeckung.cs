namespace BribeRio.SharedModels.Abrechnung;

/// <summary>
/// Welchen Teil einer Geschäftsbuchnummer eine Rechnung während der Prüfung
/// deckt (Bug-Tranche 2026-06-07, G1/[640]): Beleg-Id, Nummer, die landende
/// Summe der Rechnung und ihre Positionen.
/// </summary>
public sealed record AbdeckungsBeleg(
    int BelegId,
    int Nr,
    decimal Gefordert,
    IReadOnlyList<DokumentPositionSnapshot> Positionen);

/// <summary>
/// Was eine Abrechnungs-Rechnung am Stand der Abdeckung ist (Bug-Tranche
/// 2026-06-07, G1/[640], A4): der klar zugeordnete Auftragsanteil und was daraus
/// angerechnet werden kann. Hier entsteht nur die Gegenrechnung auf die
/// Schlussrechnung.
/// </summary>
public sealed class RechnungsAbdeckung
{
    public int BelegId { get; init; }

    public int Nr { get; init; }

    /// <summary>Der volle Betrag der Rechnung.</summary>
    public decimal Gefordert { get; init; }

    /// <summary>Der eindeutig zugeordnete Teil; Zusatzpositionen sind abgezogen.</summary>
    public decimal Auftragsanteil { get; init; }

    /// <summary>Bruttobetrag und zugeordneter Wert je Steuersatz.</summary>
    public IReadOnlyDictionary<decimal, (decimal Brutto, decimal Wert)> WertJeSatz { get; init; }
        = new Dictionary<decimal, (decimal Brutto, decimal Wert)>();

    /// <summary>Wie die Rechnung dem Auftrag zugeordnet ist.</summary>
    public AbdeckungsZuordnung Zuordnung { get; init; }

    public IReadOnlyList<string> Zusatzpositionen { get; init; } = Array.Empty<string>();

    public bool IstEindeutig => Zuordnung == AbdeckungsZuordnung.Eindeutig;

    /// <summary>
    /// Was auf die Schlussrechnung wandert: bestätigt bei einer reinen
    /// Betragszuordnung nichts, sonst der zugeordnete Anteil.
    /// </summary>
    public decimal Angerechnet(bool bestaetigt)
        => !bestaetigt || Zuordnung != AbdeckungsZuordnung.NurBetrag ? Auftragsanteil : 0m;

    /// <summary>
    /// Der Anteil des zugeordneten Werts am Bruttobetrag eines Steuersatzes,
    /// begrenzt auf 0 bis 1; <c>null</c> ohne Bruttobetrag für diesen Satz.
    /// </summary>
    public decimal? FaktorFuerSatz(decimal satz)
    {
        // A missing rate or a gross amount of 0 or less returns null. The credit calculation then
        // falls back to the overall factor.
        if (!WertJeSatz.TryGetValue(satz, out var w) || !(w.Brutto > 0m))
        {
            return null;
        }
        // For example, a value of 300 on a gross of 1000 gives 0.3. A value above the gross is
        // capped at 1, and a negative value gives 0.
        return Math.Min(1m, Math.Max(0m, w.Wert / w.Brutto));
    }
}

/// <summary>
/// Die Abdeckung des gewählten Vorbelegs für eine Prüfrunde (Bug-Tranche
/// 2026-06-07, G1/[640]). Renderer-frei wie alle Abrechnungswerte: die View
/// trägt nur die gesendeten Antworten und zeigt den Stand.
/// </summary>
public sealed class AuftragsAbdeckung
{
    /// <summary>Kein Vorbeleg gewählt oder nichts einzuordnen.</summary>
    public static AuftragsAbdeckung Leer { get; } = new();

    /// <summary>Der Stand der Abdeckung.</summary>
    public AbdeckungsStand Stand { get; init; }

    /// <summary>Was jede Rechnung abgedeckt hat – in Nr-Folge.</summary>
    public IReadOnlyList<RechnungsAbdeckung> Rechnungen { get; init; } = Array.Empty<RechnungsAbdeckung>();

    /// <summary>
    /// Positionsnachweise, die weder die Vorbeleg-Positionen decken noch den
    /// Listenrabatt tragen ([944], 2026-06-09) – dauerhaft außerhalb der
    /// Leistungsmenge, niemals Zuordnung des Rests.
    /// </summary>
    public IReadOnlyList<string> OffenePositionen { get; init; } = Array.Empty<string>();

    /// <summary>Die Rechnung zu einer Beleg-Id – Unbekanntes bleibt außen.</summary>
    public RechnungsAbdeckung? Fuer(int belegId)
        => Rechnungen.FirstOrDefault(r => r.BelegId == belegId);

    /// <summary>Die Summe der eindeutigen Anteile aller Rechnungen.</summary>
    public decimal SummeAuftragsanteil => Rechnungen.Sum(r => r.Auftragsanteil);

    /// <summary>Die Summe dessen, was unter dieser Wahl angerechnet wird.</summary>
    public decimal SummeAngerechnet(bool bestaetigt) => Rechnungen.Sum(r => r.Angerechnet(bestaetigt));

    /// <summary>Die Rechnungen mit einem spürbaren Betrag, die nicht eindeutig zugeordnet sind.</summary>
    public IReadOnlyList<RechnungsAbdeckung> Unsichere
        => Rechnungen.Where(r => !r.IstEindeutig && r.Gefordert > AbrechnungsVorbelegRegel.Toleranz).ToList();
}
