/*
 * Builds a short fingerprint of the loaded editor state, so a remote check can see whether the
 * state changed after it was read. Berechne writes every header and position value into one text
 * in a fixed order, passing each through Feld with its name and a length prefix and formatting
 * decimals through Zahl. It then hashes that text with SHA-256 and keeps the first part of the
 * hash as hexadecimal characters.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using BribeRio.SharedModels.Steuerung;

namespace BribeRio.SharedModels.Beleg.KiEditor;

/// <summary>
/// Fingerabdruck des geladenen Zustands. Damit der Cloud-Endpunkt prüfen kann,
/// ob der Stand seit dem Lesen unverändert ist.
/// </summary>
public static class EditorStand
{
    /// <summary>
    /// Berechnet den Fingerabdruck über alles, was in die Rechnung schreibt.
    /// Reihenfolge und Felder sind Vertrag mit dem Endpunkt: was auf der
    /// Rechnung erscheint, kommt rein, sonst verbirgt eine Änderung sich.
    /// </summary>
    /// <param name="zustand">Der gelesene Stand.</param>
    /// <returns>Sechzehn hexadezimale Zeichen.</returns>
    public static string Berechne(EditorZustand zustand)
    {
        // A missing state throws, because there is nothing to fingerprint.
        ArgumentNullException.ThrowIfNull(zustand);

        var t = new StringBuilder(512);
        Feld(t, "art", zustand.Belegart);
        Feld(t, "beleg", zustand.BelegId?.ToString(CultureInfo.InvariantCulture));
        // A customer not yet created contributes "neu:" plus its name, an existing one contributes
        // its id, and no customer contributes the null marker. Renaming a new customer therefore
        // changes the fingerprint.
        Feld(t, "kunde", zustand.Kunde is { } kunde
            ? kunde.NochNichtAngelegt ? "neu:" + kunde.Name : kunde.KundeId.ToString(CultureInfo.InvariantCulture)
            : null);

        var kopf = zustand.Kopf;
        Feld(t, "belegdatum", kopf.Belegdatum);
        Feld(t, "leistung_von", kopf.LeistungVon);
        Feld(t, "leistung_bis", kopf.LeistungBis);
        Feld(t, "lieferdatum", kopf.Lieferdatum);
        Feld(t, "zahlungsziel_tage", kopf.ZahlungszielTage?.ToString(CultureInfo.InvariantCulture));
        Feld(t, "faellig_am", kopf.FaelligAm);
        // Zahl drops trailing zeros, so 2.50 and 2.5 both give "2.5" and an unchanged amount keeps
        // its fingerprint.
        Feld(t, "skonto_prozent", Zahl(kopf.SkontoProzent));
        Feld(t, "skonto_tage", kopf.SkontoTage?.ToString(CultureInfo.InvariantCulture));
        Feld(t, "gesamtrabatt_prozent", Zahl(kopf.GesamtrabattProzent));
        Feld(t, "versandkosten", Zahl(kopf.Versandkosten));
        Feld(t, "bestellnummer", kopf.Bestellnummer);
        Feld(t, "projekt", kopf.Projekt);
        Feld(t, "bemerkung", kopf.Bemerkung);
        Feld(t, "kopftext", kopf.Kopftext);
        Feld(t, "schlusstext", kopf.Schlusstext);
        Feld(t, "sprache", kopf.Sprache);
        Feld(t, "preismodus", kopf.PreisModus);

        // Positions are written in list order, each introduced by "|pos", so reordering, adding or
        // removing rows changes the result.
        foreach (var p in zustand.Positionen)
        {
            t.Append("|pos");
            Feld(t, "art", p.Art);
            Feld(t, "pid", p.ProduktId?.ToString(CultureInfo.InvariantCulture));
            Feld(t, "artikelnr", p.ArtikelNr);
            Feld(t, "bezeichnung", p.Bezeichnung);
            Feld(t, "beschreibung", p.Beschreibung);
            Feld(t, "hersteller", p.Hersteller);
            Feld(t, "zustand", p.Zustand);
            Feld(t, "seriennummer", p.Seriennummer);
            Feld(t, "menge", Zahl(p.Menge));
            Feld(t, "einheit", p.Einheit);
            Feld(t, "preis_netto", Zahl(p.PreisNetto));
            Feld(t, "preis_brutto", Zahl(p.PreisBrutto));
            Feld(t, "rabatt_prozent", Zahl(p.RabattProzent));
            Feld(t, "ust_prozent", Zahl(p.UstProzent));
            Feld(t, "quelle", p.QuellPositionId);
        }

        // Only the first 8 of the 32 hash bytes are used, which gives 16 lower-case hexadecimal
        // characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(t.ToString())), 0, 8).ToLowerInvariant();
    }

    /// <summary>
    /// Dezimalzahl in Punktschreibweise; <c>null</c> bleibt ein Fehlen.
    /// </summary>
    public static string? Zahl(decimal? wert)
        => wert is { } z
            ? z.ToString("0.############################", CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// Name "ort" with value "a|b" gives "|ort=3:a|b". The length prefix keeps a '|' inside a value
    /// from looking like a new field, and null gets its own marker, so it differs from an empty
    /// value ("|ort=0:").
    /// </summary>
    private static void Feld(StringBuilder b, string name, string? wert)
    {
        b.Append('|').Append(name).Append('=');
        if (wert is null)
        {
            b.Append('␀');
            return;
        }

        b.Append(wert.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(wert);
    }
}
