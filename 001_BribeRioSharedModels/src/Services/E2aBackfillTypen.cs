using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace BribeRio.SharedModels.Services
{
    /// <summary>Eine Meldung für die Oberfläche: der Code und seine Platzhalterwerte.</summary>
    public sealed class E2aUiMeldung
    {
        public E2aUiMeldung(E2aUiMeldungCode code, params object[] parameter)
        {
            Code = code;
            Parameter = parameter ?? Array.Empty<object>();
        }

        public E2aUiMeldungCode Code { get; }

        public IReadOnlyList<object> Parameter { get; }
    }

    /// <summary>Ein Beleg, wie ihn der Planer für das Nachtragen der Positionskennungen liest.</summary>
    public sealed class E2aBelegEingabe
    {
        public int DokumentId { get; set; }
        public int FirmaId { get; set; }
        public Guid SeedAnker { get; set; }
        public string DokumenttypCode { get; set; }
        public string Belegnummer { get; set; }
        public DateTime? Belegdatum { get; set; }
        public bool IstEntwurf { get; set; }
        public bool PositionenUnlesbar { get; set; }
        public IReadOnlyList<DokumentPositionSnapshot> Positionen { get; set; }
    }

    /// <summary>Das Urteil des Planers zu einem Beleg.</summary>
    public sealed class E2aBelegPlan
    {
        public int DokumentId { get; set; }
        public E2aBefund Befund { get; set; }
        public string Begruendung { get; set; }
        public E2aUiMeldung BegruendungUi { get; set; }
        public string ListenFingerprintVorher { get; set; }
        public IReadOnlyList<E2aKennungsvergabe> Vergaben { get; set; }

        public bool IstGesperrt => Befund.ToString().StartsWith("Gesperrt", StringComparison.Ordinal);
    }

    /// <summary>Die Kennung, die eine offene Position bekommt.</summary>
    public sealed class E2aKennungsvergabe
    {
        public int Index { get; init; }
        public string Seed { get; init; }
        public string Kennung { get; init; }
        public string Fingerprint { get; init; }
    }

    /// <summary>Optionen eines Nachtrag-Laufs.</summary>
    public sealed class E2aLaufOptionen
    {
    }

    /// <summary>Der Bericht eines Nachtrag-Laufs: die Laufzeile mit ihren Zählern.</summary>
    public sealed class E2aLaufBericht
    {
        public E2aLaufZeile Lauf { get; init; }
    }

    /// <summary>
    /// Fingerabdruck einer Position oder einer Positionsliste: SHA-256 über ihr JSON, als
    /// 64 Hex-Zeichen in Kleinbuchstaben.
    /// </summary>
    public static class PositionsFingerprint
    {
        public static string Bilde(DokumentPositionSnapshot position) => Hash(JsonConvert.SerializeObject(position));

        public static string BildeFuerListe(IReadOnlyList<DokumentPositionSnapshot> positionen) =>
            Hash(JsonConvert.SerializeObject(positionen ?? Array.Empty<DokumentPositionSnapshot>()));

        private static string Hash(string text) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
