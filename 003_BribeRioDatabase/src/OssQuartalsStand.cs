using BribeRio.SharedModels;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database;

/// <summary>
/// Der Stand eines Quartals – was die Oberflaeche und der Export anzeigen.
/// </summary>
public sealed class OssQuartalsStand
{
    public OssQuartal Quartal { get; init; } = new(2021, 3);

    public DateTime Frist { get; init; }

    /// <summary>Tage bis zur Frist; negativ = die Frist ist verstrichen.</summary>
    public int TageBisFrist { get; init; }

    public bool Abgeschlossen { get; init; }

    public bool OssAktiv { get; init; }

    public OssRegistration? Registrierung { get; init; }

    public bool Meldepflichtig { get; init; }

    public bool VierAugenPflicht { get; init; }

    /// <summary><c>null</c>, wenn noch keine Meldung zu diesem Quartal vorliegt.</summary>
    public OssReturn? Meldung { get; init; }

    public IReadOnlyList<OssReturnLine> Zeilen { get; init; } = [];

    public IReadOnlyList<OssTransaction> Verzeichnis { get; init; } = [];

    /// <summary>false, wenn eine gespeicherte Meldung vorliegt, deren Abgleich nicht aktuell ist.</summary>
    public bool Aktuell => Meldung is null || (Abgleich?.IstAktuell ?? false);

    /// <summary>
    /// Case-insensitive match on the status text, recounted on every read: statuses "Pruefung",
    /// "PRUEFUNG" and "Offen" give 2.
    /// </summary>
    public int Prueffaelle => Verzeichnis.Count(t => string.Equals(t.Status, "Pruefung", StringComparison.OrdinalIgnoreCase));

    // --- Der Frischlauf und der Abgleich mit der gespeicherten Meldung ---------------

    public OssMeldungsErgebnis Frisch { get; init; } = new();

    /// <summary>Frische Zeilen gegen die gespeicherten.</summary>
    public OssMeldungsAbgleich? Abgleich { get; init; }

    public IReadOnlyDictionary<int, Dokument> BelegeNachId { get; init; } = new Dictionary<int, Dokument>();

    public OssPruefErgebnis Pruefung { get; init; } = new();

    public OssZahlungsBerechnung Zahlung { get; init; } = new();

    /// <summary>
    /// The default reports the gap search as not run, so a stand built without it reads as
    /// unchecked rather than complete.
    /// </summary>
    public OssVollstaendigkeit Vollstaendigkeit { get; init; } = OssVollstaendigkeit.NichtGeprueft("Lueckensuche nicht gelaufen.");

    /// <summary>
    /// Unlike Status, this passes Meldung on even when it is null.
    /// </summary>
    public OssPflichtStand PflichtStand => OssFristUebersicht.StandVon(Meldung);

    /// <summary>
    /// Derived from Meldung on every read; null whenever no return exists yet.
    /// </summary>
    public OssReturnStatus? Status => Meldung is null ? null : OssMeldungsWorkflow.Aktuell(Meldung);
}
