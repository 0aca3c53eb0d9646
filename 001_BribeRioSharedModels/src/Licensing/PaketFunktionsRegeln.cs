using System;

namespace BribeRio.SharedModels.Licensing;

/// <summary>
/// Welche Paketfunktionen ein Tarif freigibt, und der Anzeigename eines Tarifs.
///
/// Der Tarif Rechnung (Basis) und die Testversion geben Stammdaten, Belege, Korrekturen,
/// Mahnungen, E-Rechnung und die Belegwerkzeuge frei (bis <see cref="PaketFunktion.Datensicherung"/>);
/// Standard, Professional und Enterprise zusätzlich die Module ab <see cref="PaketFunktion.Lager"/>.
/// Leere und unbekannte Tarife geben nichts frei.
/// </summary>
public static class PaketFunktionsRegeln
{
    /// <summary>Der Tarif Rechnung; Leerraum und Groß-/Kleinschreibung zählen nicht.</summary>
    public static bool IstRechnung(string? lizenztyp) =>
        string.Equals(lizenztyp?.Trim(), "Rechnung", StringComparison.OrdinalIgnoreCase);

    public static bool Erlaubt(string? lizenztyp, PaketFunktion funktion)
    {
        string? t = lizenztyp?.Trim();
        if (IstRechnung(t) || string.Equals(t, "Trial", StringComparison.OrdinalIgnoreCase))
            return funktion < PaketFunktion.Lager;
        return string.Equals(t, TarifStufen.Starter, StringComparison.OrdinalIgnoreCase)
               || string.Equals(t, TarifStufen.Professional, StringComparison.OrdinalIgnoreCase)
               || McpTarifgrenzen.IstEnterprise(t);
    }

    /// <summary>
    /// Der mitgegebene Anzeigename, falls gesetzt; sonst Basis für Rechnung, Starter für
    /// Standard und für andere Tarife der Tarif selbst.
    /// </summary>
    public static string Anzeigename(string lizenztyp, string? anzeigename = null)
    {
        if (!string.IsNullOrWhiteSpace(anzeigename))
            return anzeigename.Trim();
        string t = (lizenztyp ?? string.Empty).Trim();
        if (IstRechnung(t))
            return "Basis";
        if (string.Equals(t, TarifStufen.Starter, StringComparison.OrdinalIgnoreCase))
            return "Starter";
        return t;
    }
}
