using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Abstraktion ueber die modulspezifischen Schreib-/Oeffnen-Aktionen fuer KI-Entwuerfe
/// (E-Mail-Fenster, Termin, Bestell-Entwurf, Umbuchung, Beleg).
/// </summary>
public interface IAnalyseKiEntwurfAktionen
{
    /// <summary>Oeffnet einen E-Mail-Entwurf (vorbelegtes E-Mail-Fenster). Rueckgabe: Meldungstext.</summary>
    Task<string> EmailEntwurfOeffnenAsync(AnalyseKiEmailEntwurf entwurf, CancellationToken ct);

    /// <summary>Legt einen Termin an. Rueckgabe: Meldungstext.</summary>
    Task<string> TerminAnlegenAsync(AnalyseKiTerminEntwurf entwurf, CancellationToken ct);

    /// <summary>Legt einen Bestellvorschlag als Entwurf an. Rueckgabe: Meldungstext.</summary>
    Task<string> BestellungAlsEntwurfAnlegenAsync(AnalyseKiBestellungEntwurf entwurf, CancellationToken ct);

    /// <summary>Oeffnet einen Umbuchung-Vorschlag im Lager-Umbuchung-Dialog. Rueckgabe: Meldungstext.</summary>
    Task<string> UmbuchungDialogOeffnenAsync(AnalyseKiUmbuchungEntwurf entwurf, CancellationToken ct);

    /// <summary>Oeffnet einen Beleg-Entwurf im Belegkopf. Rueckgabe: Meldungstext.</summary>
    Task<string> BelegEntwurfOeffnenAsync(AnalyseKiBelegEntwurf entwurf, CancellationToken ct);
}
