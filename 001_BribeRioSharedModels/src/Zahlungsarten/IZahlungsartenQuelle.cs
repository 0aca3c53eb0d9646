/*
 * Defines the store of payment kinds. It loads the whole state, adds, changes and deletes entries,
 * reports recent and current uses of a name, and renames a kind on customers.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Zahlungsarten;

/// <summary>Die Ablage der Zahlungsarten, aus der das Verzeichnis liest und in die es schreibt.</summary>
public interface IZahlungsartenQuelle
{
    Task<ZahlungsartenStand> LadeAsync(CancellationToken ct = default);

    Task<ZahlungsartZeile> AnlegenAsync(ZahlungsartZeile zeile, CancellationToken ct = default);

    Task AendernAsync(Guid id, int gelesenerStand, string neuerName, bool? ausgeblendet, CancellationToken ct = default);

    Task LoeschenAsync(Guid id, int gelesenerStand, CancellationToken ct = default);

    /// <summary>
    /// The returned names fit the zuletzt parameter of ZahlungsartListe.Bilde, which stars up to
    /// three of the most frequent ones.
    /// </summary>
    Task<IReadOnlyList<string>> ZuletztVerwendetAsync(ZahlungsartKontext kontext, int anzahl, CancellationToken ct = default);

    Task<ZahlungsartVerwendung> VerwendungAsync(string name, CancellationToken ct = default);

    Task<int> KundenUmbenennenAsync(string alt, string neu, CancellationToken ct = default);
}
