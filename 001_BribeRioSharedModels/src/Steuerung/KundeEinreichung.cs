using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung
{
    // Was ein Mitarbeiter zu einem Ansprechpartner angegeben hat (aus einem Dokument).
    public sealed record KundeVorschlagAnsprechpartner
    {
        public string Anrede { get; init; }
        public string Vorname { get; init; }
        public string Nachname { get; init; }
        public string Position { get; init; }
        public string Email { get; init; }
        public string Telefon { get; init; }
    }

    // Eine Quelle eines Vorschlags (Webseiten-Ausschnitt bzw. Beleg).
    public sealed record KundeVorschlagQuelle
    {
        public string Url { get; init; }
        public string Titel { get; init; }
        /// <summary>
        /// Names the proposal fields this source backs. It defaults to an empty list, so readers
        /// can iterate without a null check unless a caller sets null explicitly.
        /// </summary>
        public IReadOnlyList<string> Felder { get; init; } = Array.Empty<string>();
        public string Zitat { get; init; }
    }

    // Der Sachverhalt-Schritt "Finden": der Mitarbeiter legt die Daten ab + Quellen; idempotent.
    public sealed record KundeVorschlagAuftrag
    {
        public string VorschlagId { get; init; } = "";
        /// <summary>
        /// Defaults to a fresh instance, so Daten is non-null unless explicitly set.
        /// </summary>
        public KundeVorschlagDaten Daten { get; init; } = new();
        /// <summary>
        /// Record equality compares these lists by reference, so two orders with the same sources
        /// in separate lists are not equal.
        /// </summary>
        public IReadOnlyList<KundeVorschlagQuelle> Quellen { get; init; } =
            Array.Empty<KundeVorschlagQuelle>();
        public string? Anlass { get; init; }
        // Die Daten stammen aus einem offenen Beleg (kein Kunden-Vorblatt). Dann bleibt der
        // Vorblattname am Kunden leer; der Beleg-Text ist die Quelle. Die Änderungs-Rücklesung
        // (nach Anwendung von rechnung_aufbereiten) ist ohne Wirkung.
        public bool FuerOffenenBeleg { get; init; }
    }

    // Änderung eines bestehenden Kunden: dieselben Felder wie ein Neuanlage-Vorschlag (deshalb
    // teilen sich Filter und Patch dieses Modell), zusätzlich adressiert über die Kunden-ID.
    public sealed record KundeAenderungAuftrag
    {
        public string VorschlagId { get; init; } = "";
        public int KundeId { get; init; }
        public KundeVorschlagDaten Daten { get; init; } = new();
        public IReadOnlyList<KundeVorschlagQuelle> Quellen { get; init; } =
            Array.Empty<KundeVorschlagQuelle>();
        public string? Anlass { get; init; }
    }

    // Antwort des Plugins: was ist mehrfach vorhanden? Erst nach Rückfrage geht es weiter.
    public sealed record KundeVorschlagAntwort
    {
        public string VorschlagId { get; init; } = "";
        public string Status { get; init; } = "offen";   // "offen" | "gespeichert" | "verworfen"
        public bool Geoeffnet { get; init; }
        /// <summary>
        /// Nullable here, unlike the required KundeId of a change order, so the reply can carry no
        /// customer.
        /// </summary>
        public int? KundeId { get; init; }

        public IReadOnlyList<KundeVorschlagFeld> Felder { get; init; } = Array.Empty<KundeVorschlagFeld>();
        public IReadOnlyList<KundeVorschlagDublette> Dubletten { get; init; } =
            Array.Empty<KundeVorschlagDublette>();
        /// <summary>
        /// May be null, so every reader must handle a reply without a check result.
        /// </summary>
        public KundeVorschlagUstIdPruefung? UstIdPruefung { get; init; }
        public IReadOnlyList<string> Verworfen { get; init; } = Array.Empty<string>();
    }

    // Ein Feld, das die Anwendung setzt (zur Anzeige/Nachvollziehbarkeit).
    public sealed record KundeVorschlagFeld
    {
        public string Feld { get; init; } = "";
        public string? Alt { get; init; }
        public string Neu { get; init; }
        public string? Quelle { get; init; }
    }
}
