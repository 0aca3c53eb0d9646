namespace BribeRio.SharedModels.Zahlungsarten;

/// Das Ergebnis der Namensprüfung
/// Nicht veränderbar. Der eingegebene Name wird zugeschnitten zurückgegeben.
public sealed record ZahlungsartNameErgebnis(
    ZahlungsartNamePruefung Pruefung,
    string Name,
    string? VorhandenerWert);

/// Prüft, ob ein neuer Zahlungsart-Name taugt.
/// Nur ganz reine Prüfung. Beachtet nur Namen, die der Prüfung vorgelegt werden, prüft nichts in der Datenbank.
public static class ZahlungsartName
{
    public const int HoechstLaenge = 40;

    /// Gibt zurück, ob der Name gut ist, oder warum nicht.
    /// <param name="eingabe">Der Name, wie er eingegeben wurde. Wird zugeschnitten.</param>
    /// <param name="kontext">In welcher Rechnung der Name verwendet wird.</param>
    /// <param name="zeilen">Alle Zeilen dieser Mandantendatei. Fehlen diese, greifen nur die festen Namen.</param>
    public static ZahlungsartNameErgebnis Pruefe(
        string? eingabe,
        ZahlungsartKontext kontext,
        IReadOnlyList<ZahlungsartZeile> zeilen)
    {
        // A null list counts as empty, so only catalog names can collide.
        zeilen ??= [];
        var name = eingabe?.Trim() ?? "";
        if (name.Length == 0)
            return new(ZahlungsartNamePruefung.Leer, name, null);
        // Length counts after trimming: "  Bar  " is 3, not 7.
        if (name.Length > HoechstLaenge)
            return new(ZahlungsartNamePruefung.ZuLang, name, null);
        if (name.Any(char.IsControl))
            return new(ZahlungsartNamePruefung.Steuerzeichen, name, null);
        // Blocking is checked before the catalog, so a blocked catalog name reports Gesperrt.
        if (ZahlungsartKatalog.IstGesperrt(name))
            return new(ZahlungsartNamePruefung.Gesperrt, name, null);

        if (ZahlungsartKatalog.Finde(name) is { } begriff)
        {
            var kontextWert = begriff.Wert(kontext);
            // A catalog name with no value for this context counts as taken elsewhere, not as
            // free.
            if (kontextWert is null)
                return new(ZahlungsartNamePruefung.FertigAnderswo, name, null);

            return ZahlungsartListe.IstAusgeblendet(begriff, zeilen)
                ? new(ZahlungsartNamePruefung.IstAusgeblendet, name, kontextWert)
                : new(ZahlungsartNamePruefung.GibtEsSchon, name, kontextWert);
        }

        // Own rows are searched only when no catalog name matched; the stored name comes back
        // trimmed.
        var schon = ZahlungsartListe.EchteEigene(zeilen)
            .FirstOrDefault(z => ZahlungsartListe.Gleich(z.Name, name));
        if (schon is not null)
        {
            var wert = schon.Name.Trim();
            return schon.Ausgeblendet
                ? new(ZahlungsartNamePruefung.IstAusgeblendet, name, wert)
                : new(ZahlungsartNamePruefung.GibtEsSchon, name, wert);
        }

        return new(ZahlungsartNamePruefung.Ok, name, null);
    }
}
