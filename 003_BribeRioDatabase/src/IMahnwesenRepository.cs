using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Mahnwesen;

namespace BribeRio.Database;

/// <summary>Repository-Vertrag für Mahnungen. BusinessLogic spricht NUR dagegen,
/// das Mahnwesen-Fenster bekommt es über die DI —
/// nie den Provider direkt.</summary>
public interface IMahnwesenRepository
{
    Task<ObservableCollection<MahnungModel>> GetMahnungenAsync();

    /// <summary>Legt an; gibt das Modell mit echter Id zurueck.</summary>
    Task<MahnungModel> AddMahnungAsync(MahnungModel m);

    Task UpdateMahnungAsync(MahnungModel m);

    /// <summary>Setzt den Status einer Mahnung.</summary>
    Task SetzeStatusAsync(int id, MahnStatus status);
    Task DeleteMahnungAsync(int id);

    /// <summary>Liefert die Ids der Belege, zu denen Mahnungen bestehen.</summary>
    Task<List<int>> GetBelegeWithMahnungenAsync();

    /// <summary>Hebt den Mahnstopp auf. Liefert true,
    /// wenn die Aufhebung lief; ohne eigene Umsetzung false.</summary>
    public Task<bool> HebeMahnstoppAufAsync(int id, string neueNotiz)
        => Task.FromResult(false);

    /// <summary>Registriert den Versand einer Mahnung: eine vorhandene Mahnung zum
    /// Mahnbeleg wird wiederverwendet, sonst wird die Mahnung angelegt.</summary>
    public async Task<MahnVersandEintrag> RegistriereVersandAsync(MahnungModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // A missing MahnbelegId becomes 0 and is rejected with the negatives, before anything is
        // read or written.
        var beleg = m.MahnbelegId ?? 0;
        if (beleg <= 0)
        {
            throw new ArgumentException(
                "Ein Versand braucht den Mahnbeleg (MahnbelegId).", nameof(m));
        }

        // A null result from GetMahnungenAsync counts as an empty list, so the reminder is then
        // created instead of the call failing.
        var bestehende = (await GetMahnungenAsync() ?? new ObservableCollection<MahnungModel>())
            .FirstOrDefault(z => MahnRegisterMarke.GehoertZu(z, beleg));
        // An existing reminder for this document is returned as it is, and m is not added, so a
        // repeated dispatch does not add a second one.
        if (bestehende != null)
        {
            // Only the second flag differs from the create path: false here, true below.
            return new MahnVersandEintrag(
                bestehende,
                false,
                true,
                false);
        }

        // The entry carries the model returned by AddMahnungAsync, which holds the real Id, not
        // the passed-in m.
        var angelegt = await AddMahnungAsync(m);
        return new MahnVersandEintrag(
            angelegt,
            true,
            true,
            false);
    }

    /// <summary>Reserviert den Versand eines Mahnbelegs. Ohne eigene Umsetzung
    /// wird nach der Eingabeprüfung keine Reservierung geliefert.</summary>
    public Task<MahnVersandReservierungErgebnis> ReserviereVersandAsync(
        int mahnbelegId,
        Guid vorgangId,
        string zweck,
        string arbeitsplatz,
        string bearbeiter,
        Guid? uebernimmVorgang = null)
    {
        // Validation runs first, so invalid arguments throw even though no reservation is made.
        MahnVersandReservierungRegeln.PruefeReservierung(
            mahnbelegId,
            vorgangId,
            zweck);

        // The default enum value and a null reservation are returned for every valid input.
        return Task.FromResult(new MahnVersandReservierungErgebnis(
            default(MahnVersandReservierungArt),
            null));
    }

    /// <summary>Beendet einen Versandvorgang. versendet=true
    /// markiert den Beleg als versendet.</summary>
    public Task<bool> BeendeVersandAsync(
        int mahnbelegId,
        Guid vorgangId,
        bool versendet)
    {
        MahnVersandReservierungRegeln.PruefeVorgang(mahnbelegId, vorgangId);
        // versendet is not read, and true comes back without anything stored.
        return Task.FromResult(true);
    }

    /// <summary>Markiert einen Mahnbeleg als versendet.</summary>
    public Task<bool> MarkiereVersendetAsync(int mahnbelegId, string zweck)
    {
        MahnVersandReservierungRegeln.PruefeVersandzweck(mahnbelegId, zweck);
        return Task.FromResult(true);
    }

    /// <summary>Liest die aktuelle Versandreservierung eines Mahnbelegs.</summary>
    public Task<MahnVersandReservierung?> LiesVersandReservierungAsync(int mahnbelegId)
    {
        if (mahnbelegId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(mahnbelegId));
        }

        // Any id above 0 gets null here.
        return Task.FromResult<MahnVersandReservierung?>(null);
    }

    /// <summary>Prüft den Schutzstatus; ohne eigene Umsetzung "nicht geprüft".</summary>
    public Task<MahnSchutzStatus> PruefeSchutzAsync(CancellationToken ct = default)
    {
        return Task.FromResult(
            MahnSchutzStatus.NichtGeprueft("attrappe"));
    }

    /// <summary>Belegt eine Mahnstufe an einer Rechnung. Ohne eigene Umsetzung
    /// wird nach der Eingabeprüfung "nicht verfügbar" geliefert.</summary>
    public Task<MahnStufenBelegungErgebnis> BelegeStufeAsync(
        int rechnungId,
        int stufe,
        int mahnbelegId,
        string bearbeiter,
        int? bisherigerHalter = null,
        int? version = null)
    {
        MahnStufenBelegungRegeln.PruefeEingaben(
            rechnungId,
            stufe,
            mahnbelegId,
            bisherigerHalter,
            version);
        return Task.FromResult(MahnStufenBelegungErgebnis.NichtVerfuegbar);
    }
}
