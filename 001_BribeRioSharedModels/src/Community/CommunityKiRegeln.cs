using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Community;

/// <summary>
/// Einstellungen dazu, ob die KI im Community-Bereich selbst schreiben darf.
/// </summary>
public sealed class CommunityKiEinstellungen
{
    /// <summary>
    /// Die Benutzer, die der KI zugestimmt haben.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<Guid> AutomatikBenutzer { get; set; } = new();

    /// <summary>
    /// Ob die Firma die KI lässt.
    /// </summary>
    public bool KiDarfSelbstSchreiben { get; set; }

    /// <summary>
    /// Ob die KI für diesen Benutzer arbeiten darf.
    /// </summary>
    public bool ErlaubtAutomatik(Guid benutzer) =>
        KiDarfSelbstSchreiben && benutzer != Guid.Empty && AutomatikBenutzer.Contains(benutzer);

    /// <summary>
    /// The list is copied so that changes to the copy never reach the original.
    /// </summary>
    public CommunityKiEinstellungen Kopie() => new()
    {
        KiDarfSelbstSchreiben = KiDarfSelbstSchreiben,
        AutomatikBenutzer = new List<Guid>(AutomatikBenutzer),
    };
}

/// <summary>
/// Die beiden Regeln zu den KI-Einstellungen.
/// </summary>
public static class CommunityKiRegeln
{
    /// <summary>
    /// Trägt die Entscheidung der Firma und des Benutzers in die Einstellungen ein.
    /// </summary>
    /// <param name="alt">
    /// Was bisher gilt; <c>null</c> ist der unentschiedene Zustand und
    /// noch keine Entscheidung.
    /// </param>
    /// <param name="firmaErlaubt">
    /// Der Schalter der Firma. <c>null</c> lässt ihn, wo er war.
    /// </param>
    /// <param name="benutzer">
    /// Der eigene Benutzer; noch nicht angemeldet, gibt es keine Zustimmung zu erteilen.
    /// </param>
    /// <param name="zustimmung">
    /// Ob der Benutzer zustimmt; <c>null</c> lässt die bisherige Entscheidung, wo sie war.
    /// </param>
    /// <exception cref="ArgumentException">Zustimmung ohne Benutzer.</exception>
    public static CommunityKiEinstellungen Anwenden(
        CommunityKiEinstellungen alt,
        bool? firmaErlaubt,
        Guid benutzer,
        bool? zustimmung)
    {
        // The work is done on a copy, so alt is never changed. Null starts with the switch off and
        // no users.
        var ergebnis = alt?.Kopie() ?? new CommunityKiEinstellungen();

        if (firmaErlaubt is { } erlaubt)
            ergebnis.KiDarfSelbstSchreiben = erlaubt;

        // If the call throws here, the firm switch already set is lost with the discarded copy,
        // and alt stays as it was.
        if (zustimmung is { } stimmt)
        {
            // Ein namenloser Benutzer bekommt keine Zustimmung und keine Ablehnung.
            if (benutzer == Guid.Empty)
                throw new ArgumentException("Ohne Benutzer gibt es keine eigene Zustimmung.", nameof(benutzer));

            // Removing before adding keeps each user in the list at most once, however often
            // consent is given.
            ergebnis.AutomatikBenutzer.RemoveAll(b => b == benutzer);
            if (stimmt) ergebnis.AutomatikBenutzer.Add(benutzer);
        }

        return ergebnis;
    }

    /// <summary>
    /// Übernimmt die gespeicherten KI-Einstellungen als Kopie in das Ziel.
    /// </summary>
    public static void Behalte(AppConfig ziel, AppConfig gespeichert)
    {
        // Passing the same object needs no copy. A null saved state clears the target's settings.
        if (ziel is null || ReferenceEquals(ziel, gespeichert))
            return;

        ziel.CommunityKi = gespeichert?.CommunityKi?.Kopie();
    }
}
