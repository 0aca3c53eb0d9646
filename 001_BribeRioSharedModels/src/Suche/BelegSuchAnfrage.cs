using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Suche;

/// <summary>
/// Zerlegte Belegsuche aus einer oder mehreren Suchgruppen.
/// </summary>
public sealed class BelegSuchAnfrage
{
    /// <summary>
    /// Erstellt eine Suchanfrage aus den Gruppen der Eingabe.
    /// </summary>
    public BelegSuchAnfrage(IEnumerable<BelegSuchGruppe> gruppen)
    {
        // Groups without terms are dropped even if they carry a document number, so a number alone
        // does not make the query non-empty.
        Gruppen = (gruppen ?? Array.Empty<BelegSuchGruppe>())
            .Where(g => g != null && g.Begriffe.Count > 0)
            .ToList();
    }

    /// <summary>
    /// Alle nicht leeren Suchgruppen.
    /// </summary>
    public IReadOnlyList<BelegSuchGruppe> Gruppen { get; }

    /// <summary>
    /// <see langword="true"/>, wenn der Suchtext keinen Begriff enthält.
    /// </summary>
    public bool IstLeer => Gruppen.Count == 0;

    /// <summary>
    /// <see langword="true"/>, wenn mindestens eine Gruppe eine Belegnummer besitzt.
    /// </summary>
    public bool HatNummer => Gruppen.Any(g => g.Nummer != null);

    /// <summary>
    /// Erstellt eine Suche mit einer Gruppe ohne Feldfilter.
    /// </summary>
    public static BelegSuchAnfrage Aus(string? eingabe) =>
        new(new[]
        {
            new BelegSuchGruppe(SuchBegriffe.Zerlege(eingabe))
            {
                // The number is parsed from the same raw input as the terms; if Zerlege returns
                // nothing, the group is dropped along with its number.
                Nummer = SuchBegriffe.AlsNummer(eingabe)
            }
        });
}
