using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Buchhaltung.Datev;
using BribeRio.SharedModels.Hinweise;

namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Alles, was der Planer von außen bekommt — und sonst nichts. Keine
/// Datenbank, kein CSV-Text, keine Steuer-ID: der Planer ist die
/// Trennung zwischen dem, was entschieden werden muss, und dem,
/// wie man es aufschreibt.
/// </summary>
public sealed record DatevStapelEingabe
{
    public required DatevKopfdaten Kopf { get; init; }
    public DatevStapelZiel Ziel { get; init; }

    /// <summary>Beleglink je Beleg-Id.</summary>
    public IReadOnlyDictionary<int, string> Beleglinks { get; init; }
        = new Dictionary<int, string>();

    public DatevKontenrahmenZustand KontenrahmenZustand { get; init; }
        = DatevKontenrahmenZustand.Offen;

    public required IReadOnlyList<DatevBelegQuelle> Belege { get; init; }

    /// <summary>Bereits exportierte Belege je Beleg-Id.</summary>
    public IReadOnlyDictionary<int, DatevExportierterBeleg> BereitsExportiert { get; init; }
        = new Dictionary<int, DatevExportierterBeleg>();

    public IReadOnlySet<int> Ausgenommen { get; init; } = new HashSet<int>();
    public bool KostenstellenUebertragen { get; init; } = true;
    /// <summary>
    /// Not required and without a default, so it stays null unless the caller sets it.
    /// </summary>
    public IDatevKontenNachschlag Konten { get; init; }

    /// <summary>
    /// Kategorie-Name → gespeichertes Konto/Steuer-Bündel. <c>null</c> ==
    /// Kategorie nicht nachschlagbar; Vorgabe: keine Kategorie ist
    /// nachschlagbar.
    /// </summary>
    public Func<string, DatevKategorieTreffer?> KategorieAufloesen { get; init; } = _ => null;

    /// <summary>
    /// Ob das Firmenjournal schon eingerichtet ist. Vorgabe <c>true</c>.
    /// </summary>
    public bool JournalBereit { get; init; } = true;

    /// <summary>Der Freigabe-Workflow der Firma; er entscheidet, welche Belege exportierbar sind.</summary>
    public FreigabeWorkflowConfig? Workflow { get; init; }

    /// <summary>
    /// Ob ein Text im Zielformat darstellbar ist — vom Export-Aufrufer
    /// gesetzt; der Planer hat kein eigenes Feldformat.
    /// </summary>
    public Func<string, bool> IstDarstellbar { get; init; }
}

/// <summary>Das Ergebnis für einen einzelnen Beleg.</summary>
public sealed record DatevBelegErgebnis(
    int BelegId,
    string Anzeige,
    DatevBelegStatus Status,
    IReadOnlyList<DatevBuchung> Buchungen,
    IReadOnlyList<Pruefhinweis> Hinweise,
    string Fingerabdruck,
    decimal Brutto,
    DateTime Belegdatum)
{
    /// <summary>
    /// Position im Stapel; bis sie vergeben ist, leer (null).
    /// </summary>
    public int? StapelId { get; init; }

    public string Belegfeld1 { get; init; } = "";

    public string BelegfeldOriginal { get; init; } = "";

    /// <summary>Der gewählte Buchungsweg.</summary>
    public DatevBuchungsweg Weg { get; init; }
}

/// <summary>
/// Der gesamte Stapel: ein Kopf, viele Belege, für dessen Buchungen.
/// </summary>
public sealed record DatevStapelPlan(
    DatevKopfdaten Kopf,
    IReadOnlyList<DatevBelegErgebnis> Belege,
    IReadOnlyList<Pruefhinweis> KopfHinweise)
{
    /// <summary>
    /// Computed once when the plan is built, from the postings of accepted vouchers in voucher
    /// order. A with-expression copies this list as is, so a copy given other Belege keeps the old
    /// postings.
    /// </summary>
    public IReadOnlyList<DatevBuchung> Buchungen { get; } = Belege
        .Where(b => b.Status == DatevBelegStatus.Uebernommen)
        .SelectMany(b => b.Buchungen)
        .ToList();

    /// <summary>
    /// Builds a new list on every access, unlike Buchungen.
    /// </summary>
    public IReadOnlyList<DatevBelegErgebnis> Uebernommen =>
        Belege.Where(b => b.Status == DatevBelegStatus.Uebernommen).ToList();

    /// <summary>
    /// Exportierbar ist der Stapel, wenn kein Kopfhinweis sperrt, kein
    /// Beleg gesperrt ist und es wenigstens eine Buchung gibt.
    /// </summary>
    public bool IstExportierbar =>
        !KopfHinweise.Any(h => h.SperrtSpeichern)
        && Belege.All(b => b.Status != DatevBelegStatus.Gesperrt)
        && Buchungen.Count > 0;

    /// <summary>
    /// A status that no voucher has counts as zero.
    /// </summary>
    public int Anzahl(DatevBelegStatus status) => Belege.Count(b => b.Status == status);
}
