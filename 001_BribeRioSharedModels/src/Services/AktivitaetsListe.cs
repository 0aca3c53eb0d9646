using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// <para>
/// Zentrale Aktivitätsliste. Jeder Bereich nimmt seine letzte Bewegung hier auf.
/// </para>
/// <para>
/// Die zuletzt bewegte Änderung steht ganz oben. Jede Meldung wird mit ihrer Bewegungszeit
/// abgelegt.
/// </para>
/// <para>
/// Aufeinander folgende Meldungen desselben Bereichs, derselben Art und derselben Nummer
/// bündeln sich innerhalb von <see cref="Buendelfenster"/> in
/// <see cref="AktivitaetsEintrag.Anzahl"/>, statt doppelt oben zu stehen.
/// </para>
/// </summary>
public sealed class AktivitaetsListe
{
    /// <summary>So viele Einträge hält die Liste höchstens.</summary>
    public const int MaxEintraege = 30;

    /// <summary>
    /// Bis wie viele einzelne Nummern eine Meldung noch einzeln aufgefächert wird. Darüber
    /// entsteht ein einziger Sammeleintrag.
    /// </summary>
    public const int MaxEinzelzeilen = 5;

    /// <summary>
    /// Wie lange aufeinander folgende Meldungen desselben Eintrags zusammengefasst werden.
    /// </summary>
    public static readonly TimeSpan Buendelfenster = TimeSpan.FromMinutes(2);

    private readonly List<AktivitaetsEintrag> _eintraege = [];

    /// <summary>
    /// Read-only view; index 0 holds the most recently moved entry.
    /// </summary>
    public IReadOnlyList<AktivitaetsEintrag> Eintraege => _eintraege;

    /// <summary>
    /// Nimmt eine Bewegung mit <paramref name="ids"/> auf. Je nach Menge kommt sie anders an:
    /// <list type="bullet">
    /// <item><description>keine oder sehr viele Nummern – EIN Sammeleintrag (leere
    /// <see cref="AktivitaetsEintrag.Id"/>, Anzahl = Datensätze, mindestens 1);</description></item>
    /// <item><description>wenige – je ein eigener Eintrag pro Nummer.</description></item>
    /// </list>
    /// Über <paramref name="istEigene"/> wird erkannt, ob eine Meldung selbst ausgelöst wurde.
    /// Ohne Angabe gilt keine Meldung als eigene.
    /// </summary>
    public bool Aufnehmen(string bereich, AktivitaetsArt art, IReadOnlyCollection<string> ids,
        DateTime zeit, Func<string, bool> istEigene = null)
    {
        if (string.IsNullOrWhiteSpace(bereich))
        {
            return false;
        }

        // Null counts as empty. Blank numbers are dropped and duplicates collapse, keeping
        // first-seen order.
        var idsList = (ids ?? Array.Empty<string>())
            .Where(i => !string.IsNullOrWhiteSpace(i)).Distinct().ToList();

        istEigene ??= _ => false;

        // Zero numbers, or more than MaxEinzelzeilen, give one entry with an empty Id. Seven
        // numbers give Anzahl 7; none gives 1. An empty list never counts as own.
        if (idsList.Count == 0 || idsList.Count > MaxEinzelzeilen)
        {
            // Sammelmeldung. Eigen nur, wenn ALLE Nummern eigene sind.
            var alleEigenSammelmeldung = idsList.Count > 0 && idsList.All(istEigene);
            Buendeln(bereich, art, "", zeit,
                Math.Max(1, idsList.Count), alleEigenSammelmeldung);
        }
        else
        {
            // Rückwärts einfügen, damit die erste Nummer am Ende ganz oben steht.
            for (var i = idsList.Count - 1; i >= 0; i--)
            {
                Buendeln(bereich, art, idsList[i], zeit, 1, istEigene(idsList[i]));
            }
        }

        // New and merged entries go to index 0, so trimming the tail drops the oldest.
        if (_eintraege.Count > MaxEintraege)
        {
            _eintraege.RemoveRange(MaxEintraege, _eintraege.Count - MaxEintraege);
        }
        return true;
    }

    public void Leeren() => _eintraege.Clear();

    private void Buendeln(string bereich, AktivitaetsArt art, string id, DateTime zeit,
        int anzahl, bool istEigene)
    {
        // Own and foreign reports never merge. The new time may lie up to Buendelfenster after the
        // entry or up to 5 s before it. Against an entry at 10:00:00, reports at 10:02:00 and
        // 09:59:55 merge, but one at 10:02:01 does not.
        var vorhanden = _eintraege.FirstOrDefault(e =>
            e.Bereich == bereich
            && e.Art == art
            && e.Id == id
            && e.IstEigene == istEigene
            && zeit - e.Zeit <= Buendelfenster
            && zeit >= e.Zeit.AddSeconds(-5));

        if (vorhanden != null)
        {
            vorhanden.Anzahl += anzahl;
            // The time only moves forward, so a late report with an older time cannot pull the
            // window back.
            vorhanden.Zeit = zeit > vorhanden.Zeit ? zeit : vorhanden.Zeit;
            _eintraege.Remove(vorhanden);
            _eintraege.Insert(0, vorhanden);
            return;
        }

        _eintraege.Insert(0, new AktivitaetsEintrag
        {
            Bereich = bereich,
            Art = art,
            Id = id,
            Zeit = zeit,
            Anzahl = anzahl,
            IstEigene = istEigene,
        });
    }
}
