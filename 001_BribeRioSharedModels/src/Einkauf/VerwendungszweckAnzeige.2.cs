using System.ComponentModel;
using System.Reflection;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Auf welche Art von Datensatz sich ein Verwendungszweck bezieht.
/// </summary>
public enum VerwendungszweckReferenzArt
{
    Keine,
    Mitarbeiter,
    Reparatur
}

/// <summary>
/// Die Anzeige eines Beschaffungs-Verwendungszwecks.
/// </summary>
public static class VerwendungszweckAnzeige
{
    /// <summary>Die hoechste Laenge der angezeigten Bemerkung.</summary>
    public const int MaxBemerkung = 40;

    private const string Auslassung = " …";

    /// <summary>Die ausfuehrliche Fassung aus der Beschreibung des Zwecks.</summary>
    public static string Beschriftung(EinkaufVerwendungszweck zweck)
    {
        // Falls back to the enum name when the value has no Description attribute or is not
        // defined.
        return zweck.GetType().GetField(zweck.ToString())
                   ?.GetCustomAttribute<DescriptionAttribute>()?.Description
               ?? zweck.ToString();
    }

    /// <summary>
    /// Die Kurzform der Zweck-Spalte in der Bestellliste.
    /// </summary>
    public static string Kurzform(EinkaufVerwendungszweck zweck)
    {
        return zweck switch
        {
            EinkaufVerwendungszweck.Unbestimmt => "—",
            EinkaufVerwendungszweck.Einlagern => "Einlagern",
            EinkaufVerwendungszweck.Ersatzteilbestand => "Ersatzteil",
            EinkaufVerwendungszweck.Eigenbedarf => "Eigenbedarf",
            EinkaufVerwendungszweck.ZuHaendenMitarbeiter => "z.Hd.",
            EinkaufVerwendungszweck.DirektAuftrag => "Laufkarte",
            EinkaufVerwendungszweck.Sonstiges => "Sonstiges",
            // Ein kuenftiger Zweck bekommt seine Beschriftung.
            _ => Beschriftung(zweck)
        };
    }

    /// <summary>
    /// Der Text der Zweck-Spalte: Kurzform mit Referenzname, sonst mit gekuerzter Bemerkung.
    /// </summary>
    public static string Formatiere(EinkaufVerwendungszweck zweck, string? referenzName, string? bemerkung)
    {
        if (zweck == EinkaufVerwendungszweck.Unbestimmt)
        {
            return "—";
        }

        string ziel = Kurzform(zweck);
        // A label that ends in " …" loses that ending, so that a name or note can follow.
        if (ziel.EndsWith(Auslassung, StringComparison.Ordinal))
        {
            ziel = ziel[..^Auslassung.Length];
        }

        string name = (referenzName ?? "").Trim();
        if (name.Length > 0)
        {
            // A reference name takes priority, and the note is then dropped.
            return $"{ziel} {name}";
        }

        string notiz = (bemerkung ?? "").Trim();
        if (notiz.Length == 0)
        {
            return ziel;
        }

        if (notiz.Length > MaxBemerkung)
        {
            // The note is cut to 39 characters plus "…", which is 40 in all.
            notiz = notiz[..(MaxBemerkung - 1)] + "…";
        }

        return $"{ziel} · {notiz}";
    }

    /// <summary>
    /// Auf welche Art von Datensatz der Zweck verweist.
    /// </summary>
    public static VerwendungszweckReferenzArt ReferenzArtVon(EinkaufVerwendungszweck zweck)
    {
        return zweck switch
        {
            EinkaufVerwendungszweck.ZuHaendenMitarbeiter => VerwendungszweckReferenzArt.Mitarbeiter,
            EinkaufVerwendungszweck.DirektAuftrag => VerwendungszweckReferenzArt.Reparatur,
            _ => VerwendungszweckReferenzArt.Keine
        };
    }
}
