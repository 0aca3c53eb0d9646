using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Speicherorte;

/// <summary>
/// Lese- und Schreiblogik sämtlicher Speicherorte einer Firma, gemeinsam
/// für alle Oberflächen.
/// </summary>
public static class SpeicherorteFirma
{
    /// <summary>Firmenweit eingestellter Pfad der Art; leer, wenn keiner gesetzt ist.</summary>
    public static string Firmenwert(AppConfig cfg, SpeicherortArt art)
    {
        if (cfg is null) throw new ArgumentNullException(nameof(cfg));
        // The null fallback applies to every case, so callers always get a string and never null.
        return art switch
        {
            SpeicherortArt.Dokumente => cfg.DokumentePfadFirma,
            SpeicherortArt.Beleganhaenge => cfg.BelegAnhaengePfadFirma,
            SpeicherortArt.Produktbilder => cfg.ProduktbilderPfadFirma,
            SpeicherortArt.Logos => cfg.AppLogosPfadFirma,
            SpeicherortArt.ZugferdXml => cfg.ZugFeRDXmlPfadFirma,
            SpeicherortArt.Packlisten => cfg.PacklisteDokumentePfadFirma,
            SpeicherortArt.Versandlabels => cfg.VersandLabelPfadFirma,
            SpeicherortArt.AiChat => cfg.AiChatPfadFirma,
            _ => throw new ArgumentOutOfRangeException(nameof(art), art, null),
        } ?? string.Empty;
    }

    /// <summary>Wirksamer Pfad der Art; leer, wenn keiner gesetzt ist.</summary>
    public static string Wirksam(AppConfig cfg, SpeicherortArt art)
    {
        if (cfg is null) throw new ArgumentNullException(nameof(cfg));
        return art switch
        {
            SpeicherortArt.Dokumente => cfg.DokumentePfad,
            SpeicherortArt.Beleganhaenge => cfg.BelegAnhaengePfad,
            SpeicherortArt.Produktbilder => cfg.ProduktbilderPfad,
            SpeicherortArt.Logos => cfg.AppLogosPfad,
            SpeicherortArt.ZugferdXml => cfg.ZugFeRDXmlPfad,
            SpeicherortArt.Packlisten => cfg.PacklisteDokumentePfad,
            SpeicherortArt.Versandlabels => cfg.VersandLabelPfad,
            SpeicherortArt.AiChat => cfg.AiChatPfad,
            _ => throw new ArgumentOutOfRangeException(nameof(art), art, null),
        } ?? string.Empty;
    }

    /// <summary>Setzt den firmenweiten Pfad der Art; null wird zu leer.</summary>
    public static void SetzeFirmenwert(AppConfig cfg, SpeicherortArt art, string wert)
    {
        if (cfg is null) throw new ArgumentNullException(nameof(cfg));
        // Stored as given, without Bereinige; only Uebernehme normalises before setting.
        var v = wert ?? string.Empty;
        switch (art)
        {
            case SpeicherortArt.Dokumente: cfg.DokumentePfadFirma = v; break;
            case SpeicherortArt.Beleganhaenge: cfg.BelegAnhaengePfadFirma = v; break;
            case SpeicherortArt.Produktbilder: cfg.ProduktbilderPfadFirma = v; break;
            case SpeicherortArt.Logos: cfg.AppLogosPfadFirma = v; break;
            case SpeicherortArt.ZugferdXml: cfg.ZugFeRDXmlPfadFirma = v; break;
            case SpeicherortArt.Packlisten: cfg.PacklisteDokumentePfadFirma = v; break;
            case SpeicherortArt.Versandlabels: cfg.VersandLabelPfadFirma = v; break;
            case SpeicherortArt.AiChat: cfg.AiChatPfadFirma = v; break;
            default: throw new ArgumentOutOfRangeException(nameof(art), art, null);
        }
    }

    /// <summary>
    /// Prüfung vor dem Speichern der allgemeinen Einstellungen: Ist die
    /// ausgehende Konfiguration noch ein Platzhalter, während gespeicherte
    /// Einstellungen vorliegen, wird abgebrochen. Sonst werden die
    /// gespeicherten Speicherorte übernommen.
    /// </summary>
    /// <exception cref="EinstellungenNichtGeladenException">
    /// Die Firmeneinstellungen wurden noch nicht geladen.
    /// </exception>
    public static void VorDemAllgemeinenSpeichern(AppConfig? ausgehend, AppConfig? gespeichert)
    {
        if (ausgehend is null) return;
        // The placeholder check must come before the copy: copying saved paths into a placeholder
        // and saving it would write factory defaults for everything else. With no saved settings
        // there is nothing to lose, so saving goes on.
        if (ausgehend.IstPlatzhalter && gespeichert is not null)
            throw new EinstellungenNichtGeladenException();

        BehalteGespeicherte(ausgehend, gespeichert);
    }

    /// <summary>
    /// Überschreibt sämtliche Speicherortfelder von ausgehend mit den Werten
    /// aus gespeichert, einschließlich des Änderungsberichts.
    /// </summary>
    public static void BehalteGespeicherte(AppConfig? ausgehend, AppConfig? gespeichert)
    {
        // Without saved settings the outgoing paths stay unchanged. The same instance is skipped
        // because copying it onto itself changes nothing.
        if (ausgehend is null || gespeichert is null || ReferenceEquals(ausgehend, gespeichert))
            return;

        foreach (var art in SpeicherortArten.Alle)
            SetzeFirmenwert(ausgehend, art, Firmenwert(gespeichert, art));

        // The report object is shared by reference, not copied.
        ausgehend.SpeicherorteAenderung = gespeichert.SpeicherorteAenderung;
    }

    /// <summary>
    /// Übernimmt abweichende neue Firmenwerte in ziel und hält die Änderung
    /// im Änderungsbericht fest. Mit nurLeereFuellen werden nur bisher leere
    /// Werte gesetzt.
    /// </summary>
    /// <returns>ob etwas geändert wurde</returns>
    public static bool Uebernehme(
        AppConfig ziel,
        IReadOnlyDictionary<SpeicherortArt, string> neu,
        string arbeitsplatz,
        string benutzer,
        DateTime jetztUtc,
        bool nurLeereFuellen = false)
    {
        if (ziel is null) throw new ArgumentNullException(nameof(ziel));
        if (neu is null) throw new ArgumentNullException(nameof(neu));

        // Bisherige Vorher/Nachher-Einträge werden fortgeschrieben.
        var bisher = ziel.SpeicherorteAenderung;
        // Earlier entries are copied, so kinds not changed this time keep their old before/after
        // pair, and the previous report object is never altered.
        var aenderung = new SpeicherorteAenderung
        {
            ZeitpunktUtc = jetztUtc,
            Arbeitsplatz = arbeitsplatz,
            Benutzer = benutzer,
            Vorher = bisher?.Vorher is not null
                ? new Dictionary<string, string>(bisher.Vorher)
                : new Dictionary<string, string>(),
            Nachher = bisher?.Nachher is not null
                ? new Dictionary<string, string>(bisher.Nachher)
                : new Dictionary<string, string>(),
        };

        var geaendert = false;
        foreach (var (art, roh) in neu)
        {
            var vorher = Firmenwert(ziel, art);
            var inhalt = Bereinige(roh);
            // The comparison is normalised and case-insensitive, so "c:\daten\" counts as equal to
            // "C:\Daten" and is not recorded.
            if (Gleich(vorher, inhalt)) continue;

            // Nur leere Werte füllen: vorhandene Firmenwerte bleiben stehen.
            if (nurLeereFuellen && Bereinige(vorher).Length > 0) continue;

            // Vorher keeps the raw stored value, while Nachher and the stored field get the
            // normalised one.
            aenderung.Vorher[art.ToString()] = vorher;
            aenderung.Nachher[art.ToString()] = inhalt;
            SetzeFirmenwert(ziel, art, inhalt);
            geaendert = true;
        }

        // With no change, the existing report stays untouched, including its time, workstation and
        // user.
        if (!geaendert) return false;

        ziel.SpeicherorteAenderung = aenderung;
        return true;
    }

    public static bool Gleich(string? a, string? b)
        => string.Equals(Bereinige(a), Bereinige(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Normiert einen Pfad: Leerraum und umschließende Anführungszeichen werden
    /// entfernt, bei mehr als drei Zeichen auch abschließende Pfadtrenner.
    /// </summary>
    public static string Bereinige(string? pfad)
    {
        var p = (pfad ?? string.Empty).Trim().Trim('"').Trim();
        // The length limit keeps root forms such as "C:\" intact. Example: "\"D:\\Daten\\\" "
        // becomes "D:\Daten".
        if (p.Length > 3 && (p.EndsWith("\\", StringComparison.Ordinal) ||
                             p.EndsWith("/", StringComparison.Ordinal)))
            p = p.TrimEnd('\\', '/');
        return p;
    }
}
