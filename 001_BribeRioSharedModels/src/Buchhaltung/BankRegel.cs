using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Aktionen einer Bankregel — was die Regel tut, wenn der Umsatz auf ihre Bedingung passt:
    ///
    /// <list type="bullet">
    ///   <item><description><c>kein_beleg_noetig</c> — Geldbewegung ohne Beleg, mit einer
    ///     Unterart aus <see cref="BankRegelOhneBelegArt" />.</description></item>
    ///   <item><description><c>zuordnen_an_partner</c> — der Umsatz gehört zu einem bekannten
    ///     Partner.</description></item>
    ///   <item><description><c>immer_pruefen</c> — der Vorgang landet immer zur Prüfung.</description></item>
    /// </list>
    /// </summary>
    public static class BankRegelAktionsArt
    {
        /// <summary>
        /// Action kinds are stored as these exact strings. == compares ordinally and
        /// case-sensitively, so "Immer_Pruefen" and null are not valid.
        /// </summary>
        public const string KeinBelegNoetig = "kein_beleg_noetig";
        public const string ZuordnenAnPartner = "zuordnen_an_partner";
        public const string ImmerPruefen = "immer_pruefen";

        public static bool IstGueltig(string? art) => art == KeinBelegNoetig ||
            art == ZuordnenAnPartner || art == ImmerPruefen;

        /// <summary>
        /// Holds the same three values that IstGueltig checks, so a new kind must be added in both
        /// places.
        /// </summary>
        public static IReadOnlyList<string> Alle { get; } =
            [KeinBelegNoetig, ZuordnenAnPartner, ImmerPruefen];
    }

    /// <summary>
    /// Unterarten bei "ohne Beleg buchen".
    /// </summary>
    public static class BankRegelOhneBelegArt
    {
        public const string Steuer = "steuer";
        public const string Bankentgelt = "bankentgelt";
        public const string Miete = "miete";
        public const string Versicherung = "versicherung";
        public const string Lohn = "lohn";
        public const string Umbuchung = "umbuchung";
        public const string Sonstiges = "sonstiges";

        /// <summary>
        /// Unlike the other checks, validity is read from Alle, so adding a constant to that list
        /// is enough to make it valid. The comparison is ordinal and case-sensitive.
        /// </summary>
        public static bool IstGueltig(string? art) => art != null && Alle.Contains(art);

        public static IReadOnlyList<string> Alle { get; } =
            [Steuer, Bankentgelt, Miete, Versicherung, Lohn, Umbuchung, Sonstiges];
    }

    /// <summary>
    /// Wer eine Regel aufgestellt hat.
    /// </summary>
    public static class BankRegelQuelle
    {
        public const string Anwender = "anwender";
        public const string Lernen = "lernen";
        public const string Ki = "ki";

        /// <summary>
        /// Ordinal, case-sensitive match on the three constants; null is invalid.
        /// </summary>
        public static bool IstGueltig(string? quelle) =>
            quelle == Anwender || quelle == Lernen || quelle == Ki;
    }

    /// <summary>
    /// Bedingung einer Bankregel. <c>Richtung</c> ist "ausgang" oder "eingang".
    /// </summary>
    public sealed class BankRegelBedingung
    {
        /// <summary>
        /// A new condition defaults to outgoing payments.
        /// </summary>
        public string Richtung { get; set; } = "ausgang";
        public string? GegenIban { get; set; }
        public string? NameEnthaelt { get; set; }
        public string? ZweckEnthaelt { get; set; }

        public decimal? BetragVon { get; set; }
        public decimal? BetragBis { get; set; }
        public string? KontoIban { get; set; }

        /// <summary>Tiefe Kopie ohne Live-Verbindung.</summary>
        public BankRegelBedingung Kopie() => new()
        {
            Richtung = Richtung,
            GegenIban = GegenIban,
            NameEnthaelt = NameEnthaelt,
            ZweckEnthaelt = ZweckEnthaelt,
            BetragVon = BetragVon,
            BetragBis = BetragBis,
            KontoIban = KontoIban
        };
    }

    /// <summary>
    /// Aktion einer Bankregel.
    /// </summary>
    public sealed class BankRegelAktion
    {
        /// <summary>
        /// An action whose kind is never set keeps immer_pruefen, including one deserialized
        /// without the field.
        /// </summary>
        public string Art { get; set; } = BankRegelAktionsArt.ImmerPruefen;

        /// <summary>Nur bei <see cref="BankRegelAktionsArt.KeinBelegNoetig" />:
        /// die Unterart der Geldbewegung.</summary>
        public string? OhneBelegArt { get; set; }

        /// <summary>Nur bei <see cref="BankRegelAktionsArt.ZuordnenAnPartner" />: der
        /// Anzeigename des bekannten Partners.</summary>
        public string? Partner { get; set; }

        /// <summary>Nur bei <see cref="BankRegelAktionsArt.ZuordnenAnPartner" />: die
        /// aufgelöste interne Partner-Id.</summary>
        public int? PartnerId { get; set; }

        /// <summary>Tiefe Kopie ohne Live-Verbindung — siehe
        /// <see cref="BankRegelBedingung.Kopie" />.</summary>
        public BankRegelAktion Kopie() => new()
        {
            Art = Art,
            OhneBelegArt = OhneBelegArt,
            Partner = Partner,
            PartnerId = PartnerId
        };
    }

    /// <summary>
    /// Eine versionshaftete Bankregel.
    ///
    /// <see cref="Id" /> bleibt über alle Fassungen derselben Regel stehen; <see cref="Version" />
    /// beginnt bei 1.
    ///
    /// <b>Aktivierung:</b> <see cref="Aktiv" />, <see cref="AktiviertVon" /> und
    /// <see cref="AktiviertAm" /> gehören zusammen; ob die Gruppe vollständig gesetzt ist,
    /// prüft <see cref="IstWirksamAktiv" />.
    /// </summary>
    public sealed class BankRegel
    {
        /// <summary>
        /// Empty until assigned. NeueId supplies a 32-digit hex Guid, which all versions of the
        /// rule then share.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public int Version { get; set; } = 1;
        /// <summary>
        /// Aktiv alone does not make the rule take effect: IstWirksamAktiv also needs AktiviertAm
        /// and a non-blank AktiviertVon.
        /// </summary>
        public bool Aktiv { get; set; }
        public string? AktiviertVon { get; set; }
        public DateTime? AktiviertAm { get; set; }

        /// <summary>Wer die Regel aufgestellt hat — <see cref="BankRegelQuelle.Anwender" />,
        /// <see cref="BankRegelQuelle.Lernen" /> oder <see cref="BankRegelQuelle.Ki" />.</summary>
        public string Quelle { get; set; } = BankRegelQuelle.Anwender;

        /// <summary>Der Vorschlag, aus dem die Regel hervorgegangen ist.</summary>
        public string? VorschlagId { get; set; }

        public string? ErstelltVon { get; set; }
        public DateTime? ErstelltAm { get; set; }

        /// <summary>Wer die Regel zuletzt geändert hat.</summary>
        public string? GeaendertVon { get; set; }
        public DateTime? GeaendertAm { get; set; }

        /// <summary>
        /// Both start non-null, but a setter or deserializer can still assign null, which is why
        /// Kopie replaces null with fresh defaults.
        /// </summary>
        public BankRegelBedingung Bedingung { get; set; } = new();
        public BankRegelAktion Aktion { get; set; } = new();

        /// <summary>
        /// Ist die Regel wirksam aktiv? <see cref="Aktiv" /> UND die Aktivierungsgruppe steht
        /// vollständig — eine halb gesetzte Gruppe gilt nicht als aktiv.
        /// </summary>
        public bool IstWirksamAktiv() => Aktiv && AktiviertAm.HasValue &&
            !string.IsNullOrWhiteSpace(AktiviertVon);

        /// <summary>Tiefe Kopie — verändert keine Live-Instanz.</summary>
        public BankRegel Kopie() => new()
        {
            Id = Id,
            Version = Version,
            Aktiv = Aktiv,
            AktiviertVon = AktiviertVon,
            AktiviertAm = AktiviertAm,
            Quelle = Quelle,
            VorschlagId = VorschlagId,
            ErstelltVon = ErstelltVon,
            ErstelltAm = ErstelltAm,
            GeaendertVon = GeaendertVon,
            GeaendertAm = GeaendertAm,
            Bedingung = (Bedingung ?? new BankRegelBedingung()).Kopie(),
            Aktion = (Aktion ?? new BankRegelAktion()).Kopie()
        };

        /// <summary>Neue Regel-Id als <c>Guid</c> ohne Bindestriche ("N").</summary>
        public static string NeueId() => Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Zustand eines Regelvorschlags — siehe <see cref="BankRegelVorschlag" />.
    /// </summary>
    public static class BankRegelVorschlagZustand
    {
        /// <summary>
        /// IstGueltig compares these ordinally and case-sensitively; null is invalid.
        /// </summary>
        public const string Offen = "offen";
        public const string Angenommen = "angenommen";
        public const string Verworfen = "verworfen";

        public static bool IstGueltig(string? zustand) =>
            zustand == Offen || zustand == Angenommen || zustand == Verworfen;
    }

    /// <summary>
    /// Regelvorschlag mit der vorgeschlagenen Regel, Begründung, den zugrunde liegenden
    /// Belegen und dem Entscheidungsstand.
    /// </summary>
    public sealed record BankRegelVorschlag
    {
        /// <summary>
        /// This is a record with init-only members, so changes go through with. That copy is
        /// shallow: it shares the same Regel instance and Belege list with the original.
        /// </summary>
        public string Id { get; init; } = string.Empty;
        /// <summary>
        /// Record equality compares Regel by reference, because BankRegel is a class without its
        /// own Equals. Two proposals with equal but separate rules are therefore not equal, and the
        /// same holds for Belege.
        /// </summary>
        public BankRegel Regel { get; init; } = new();
        public string Quelle { get; init; } = BankRegelQuelle.Lernen;
        public string Begruendung { get; init; } = string.Empty;
        public IReadOnlyList<int> Belege { get; init; } = Array.Empty<int>();
        public int Anzahl { get; init; }
        public string Zustand { get; init; } = BankRegelVorschlagZustand.Offen;
        public long Version { get; init; } = 1;
        /// <summary>
        /// Non-nullable: left unset, it is DateTime.MinValue rather than null.
        /// </summary>
        public DateTime Erstellt { get; init; }
        public string? ErstelltVon { get; init; }
        public DateTime? Entschieden { get; init; }
        public string? EntschiedenVon { get; init; }

        /// <summary>Nur bei angenommenen Vorschlägen: die <see cref="BankRegel.Id" /> der
        /// daraus hervorgegangenen Regel.</summary>
        public string? RegelId { get; init; }
    }

    /// <summary>
    /// Treffer einer Regel auf einen Umsatz.
    /// </summary>
    public sealed record BankRegelTreffer(string RegelId, int UmsatzId, string Art, DateTime Zeit);

    /// <summary>
    /// Befund der Bankzeilen-Prüfung: teilt die Zeilen in <see cref="Neue" />
    /// und <see cref="Bekannte" /> auf.
    /// </summary>
    public sealed class BankZeilenBefund
    {
        /// <summary>Bewegungen, die noch nicht bekannt sind.</summary>
        public IReadOnlyList<BankTransaktionModel> Neue { get; init; } = Array.Empty<BankTransaktionModel>();

        /// <summary>Bewegungen, die schon bekannt sind.</summary>
        public IReadOnlyList<BankTransaktionModel> Bekannte { get; init; } = Array.Empty<BankTransaktionModel>();
    }
}
