using BribeRio.SharedModels.EnumExtensions;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Zahlungsarten;

/// <summary>Ein fester Begriff des Katalogs und der Wert, unter dem er in einem Bildschirm steht (null: dort nicht wählbar).</summary>
public sealed class ZahlungsartBegriff
{
    public ZahlungsartBegriff(string schluessel) => Schluessel = schluessel;

    public string Schluessel { get; }

    /// <summary>Der Begriff steht in jedem Bildschirm unter seinem Schlüssel.</summary>
    public string? Wert(ZahlungsartKontext kontext) => Schluessel;
}

/// <summary>Ein Eintrag der Auswahlliste: der gespeicherte Wert, seine Anzeige und ob er zuletzt oft gewählt wurde.</summary>
public sealed record ZahlungsartEintrag(string Wert, string Anzeige, bool Stern);

/// <summary>
/// Die festen Zahlungsarten: die Beschreibungen von <see cref="ZahlungsArt"/> ohne "Unbekannt".
/// Gesperrt sind "Unbekannt" und die interne Zahlungsart "Rechnungskorrektur".
/// </summary>
public static class ZahlungsartKatalog
{
    private static readonly string[] Gesperrt = { "Unbekannt", "Rechnungskorrektur" };

    public static IReadOnlyList<ZahlungsartBegriff> Begriffe { get; } = Enum.GetValues<ZahlungsArt>()
        .Where(a => a != ZahlungsArt.Unbekannt)
        .Select(a => new ZahlungsartBegriff(a.GetDescription()))
        .ToList();

    public static bool IstGesperrt(string? name) =>
        Gesperrt.Any(g => string.Equals(g, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static ZahlungsartBegriff? Finde(string? name) =>
        Begriffe.FirstOrDefault(b => ZahlungsartListe.Gleich(b.Schluessel, name));
}

/// <summary>Regeln der Auswahlliste aus Katalog und eigenen Zeilen.</summary>
public static class ZahlungsartListe
{
    /// <summary>Wie viele der zuletzt am häufigsten gewählten Werte einen Stern bekommen.</summary>
    public const int Sterne = 3;

    /// <summary>Gleich nach dem Zuschneiden, ohne Beachtung der Groß-/Kleinschreibung; leere Werte sind nie gleich.</summary>
    public static bool Gleich(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Ein Katalogbegriff ist ausgeblendet, wenn seine Zeile im Verzeichnis so steht.</summary>
    public static bool IstAusgeblendet(ZahlungsartBegriff begriff, IReadOnlyList<ZahlungsartZeile>? zeilen) =>
        (zeilen ?? []).Any(z => z != null && z.Ausgeblendet && Gleich(z.Name, begriff.Schluessel));

    /// <summary>Die eigenen Zeilen, die keinen Katalogbegriff und keinen gesperrten Namen tragen.</summary>
    public static IEnumerable<ZahlungsartZeile> EchteEigene(IReadOnlyList<ZahlungsartZeile>? zeilen) =>
        (zeilen ?? []).Where(z => z != null && z.Eigen && !string.IsNullOrWhiteSpace(z.Name)
                                  && ZahlungsartKatalog.Finde(z.Name) is null && !ZahlungsartKatalog.IstGesperrt(z.Name));

    /// <summary>
    /// Die Auswahl eines Bildschirms: sichtbare Katalogbegriffe mit Wert in diesem Bildschirm und
    /// sichtbare eigene Einträge, dazu der aktuelle Wert, falls er fehlt. Die zuletzt am häufigsten
    /// gewählten Werte tragen einen Stern und stehen vorn, der Rest folgt nach dem Alphabet.
    /// </summary>
    public static IReadOnlyList<ZahlungsartEintrag> Bilde(
        ZahlungsartKontext kontext,
        IReadOnlyList<ZahlungsartZeile>? zeilen,
        IReadOnlyList<string>? zuletzt,
        string? aktuellerWert,
        Func<string, string> text)
    {
        var werte = ZahlungsartKatalog.Begriffe
            .Where(b => !IstAusgeblendet(b, zeilen))
            .Select(b => b.Wert(kontext))
            .Where(w => w != null)
            .Select(w => w!)
            .Concat(EchteEigene(zeilen).Where(z => !z.Ausgeblendet).Select(z => z.Name.Trim()))
            .ToList();
        if (!string.IsNullOrWhiteSpace(aktuellerWert) && !werte.Any(w => Gleich(w, aktuellerWert)))
            werte.Add(aktuellerWert.Trim());

        var oft = (zuletzt ?? [])
            .Where(w => werte.Any(x => Gleich(x, w)))
            .GroupBy(w => w.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Take(Sterne)
            .Select(g => g.Key)
            .ToList();

        return werte
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(w => new ZahlungsartEintrag(w, text?.Invoke(w) is { Length: > 0 } t ? t : w, oft.Any(o => Gleich(o, w))))
            .OrderByDescending(e => e.Stern)
            .ThenBy(e => e.Anzeige, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
