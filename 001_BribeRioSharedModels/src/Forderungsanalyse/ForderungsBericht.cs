using System;

namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>Eine Gruppensumme (Kunde/Branche/Manager/Land/Waehrung).</summary>
public sealed record ForderungsGruppensumme(
    /// <summary>Bezeichnung der Gruppe.</summary>
    string Gruppe,
    /// <summary>Anzahl der Rechnungen in der Gruppe.</summary>
    int Anzahl,
    /// <summary>Summe der offenen Posten.</summary>
    decimal SummeOffen);

/// <summary>Abstimmung gegen die Summe der offenen Liste.</summary>
public sealed record ForderungsAbstimmung(
    /// <summary>Waehrung.</summary>
    string Waehrung,
    /// <summary>Summe der offenen Forderungen aus der Analyse.</summary>
    decimal SummeOffen,
    /// <summary>Summe laut Liste.</summary>
    decimal SummeOffenLautListe,
    /// <summary>Differenz.</summary>
    decimal Differenz,
    /// <summary>Anzahl abweichender Rechnungen.</summary>
    int AbweichendeRechnungen);

/// <summary>Eine Ausschlussposition.</summary>
public sealed record ForderungsAusschlusssumme(
    /// <summary>Grund.</summary>
    string Grund,
    /// <summary>Anzahl.</summary>
    int Anzahl,
    /// <summary>Summe laut Liste.</summary>
    decimal SummeOffenLautListe);

/// <summary>
/// Vermerk zu einer Rechnung: eine Antwort, eine Beobachtung oder der aufgefangene Begleittext
/// des Einlesens.
/// </summary>
public sealed class ForderungVermerk
{
    /// <summary>Eindeutige Kennung.</summary>
    public long Id { get; set; }

    /// <summary>Mandant.</summary>
    public int FirmaId { get; set; }

    /// <summary>Bezug auf die Rechnung.</summary>
    public int? RechnungId { get; set; }

    /// <summary>Kunde, sofern der Vermerk am Kunden hängt.</summary>
    public int? KundeId { get; set; }

    /// <summary>Vermerkart (antwort, beobachtung, notiz).</summary>
    public string Art { get; set; } = "notiz";

    /// <summary>Feine Unterart der Beobachtung (stille_datei, begleittext …).</summary>
    public string? Unterart { get; set; }

    /// <summary>Betrag, sofern der Vermerk ihn trägt.</summary>
    public decimal? Betrag { get; set; }

    /// <summary>Fachliches Datum der Antwort.</summary>
    public DateTime? Datum { get; set; }

    /// <summary>Zuständige Benutzerin.</summary>
    public Guid? ZustaendigUserId { get; set; }

    /// <summary>Name der zuständigen Person.</summary>
    public string? ZustaendigName { get; set; }

    /// <summary>Klartext des Vermerks.</summary>
    public string? Text { get; set; }

    /// <summary>Herkunft des Vermerks (manuell, email, pdf-automatik …).</summary>
    public string Herkunft { get; set; } = "manuell";

    /// <summary>Art der Ursprungsquelle, etwa eine E-Mail oder ein Hochladeprotokoll.</summary>
    public string? QuelleArt { get; set; }

    /// <summary>Kennung der Ursprungsquelle.</summary>
    public string? QuelleId { get; set; }

    /// <summary>Zeit des Eingangs am Ursprungsort.</summary>
    public DateTime? QuelleDatum { get; set; }

    /// <summary>Seite im PDF, sofern die Antwort dort steht.</summary>
    public int? QuelleSeite { get; set; }

    /// <summary>Kurzauszug aus der Ursprungsquelle.</summary>
    public string? QuelleAuszug { get; set; }

    /// <summary>Freigabevorgang, der den Vermerk angelegt hat.</summary>
    public long? SitzungId { get; set; }

    /// <summary>Angelegt von (frei oder «Briefkasten»).</summary>
    public string? AngelegtVon { get; set; }

    /// <summary>Technischer Benutzer.</summary>
    public Guid? UserId { get; set; }

    /// <summary>Angelegt am.</summary>
    public DateTime AngelegtAm { get; set; }

    /// <summary>Geändert von.</summary>
    public string? GeaendertVon { get; set; }

    /// <summary>Geändert am.</summary>
    public DateTime GeaendertAm { get; set; }

    /// <summary>Status (vorschlag, freigegeben).</summary>
    public string Status { get; set; } = "vorschlag";

    /// <summary>Versionsnummer.</summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Kopie des Vermerks, an der eine neue Fassung geprüft wird, ohne den bekannten Wert zu
    /// verstellen.
    /// </summary>
    /// <returns>Neuer Vermerk mit denselben Werten.</returns>
    public ForderungVermerk Kopie()
    {
        // Returns a shallow copy, so the copy has its own values as long as every property stays a
        // value type, nullable struct or string, as now; changing one on the copy leaves the
        // original untouched. A property of a mutable reference type, such as a list, would be
        // shared by both objects and would need copying by hand here. Id, Version, Status and the
        // audit fields are copied unchanged, so the copy still carries the original's identity
        // until the caller sets them. The cast always succeeds because MemberwiseClone keeps the
        // runtime type and the class is sealed.
        return (ForderungVermerk)MemberwiseClone();
    }
}
