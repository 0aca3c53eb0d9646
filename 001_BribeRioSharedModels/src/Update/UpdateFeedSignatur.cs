/*
 * Checks a detached signature over feed bytes against a fixed list of ECDSA P-384 public keys. The
 * signature text is decoded with a lenient Base64 reader that also accepts the URL-safe alphabet
 * and missing padding, and it must come to exactly 96 bytes. The content counts as genuine as soon
 * as any one key verifies it over SHA-384.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace BribeRio.SharedModels.Update
{
    /// <summary>
    /// Öffentlicher Schlüssel eines Herausgebers des Autoupdate-Feeds (ECDSA P-384),
    /// als Base64-Koordinaten X und Y.
    /// </summary>
    public sealed record UpdateHerausgeber(string X, string Y);

    public static class UpdateFeedSignatur
    {
        /// <summary>
        /// The fixed-field format puts the P-384 values r and s side by side, 48 bytes each, so any
        /// other length is rejected before a key is built.
        /// </summary>
        private const int SignaturLaenge = 96; // 2 x 384 Bit

        public static IReadOnlyList<UpdateHerausgeber> Herausgeber { get; } =
        [
            new UpdateHerausgeber(
                "HoYBovqR83OkYgjTikfOHCu7/x0vo349BwLWCBsHPHzou8eMo0XBEH4SPAs5s5vs",
                "5W3s+wIE53yWb9SLh7AtZuxd7lD3LeorvIPnlfLc5myyfmAu/Tnxrva+6whSIyTX")
        ];

        public static bool IstEcht(byte[] inhalt, string? signatur)
            => IstEcht(inhalt, signatur, Herausgeber);

        public static bool IstEcht(byte[] inhalt, string? signatur, IReadOnlyList<UpdateHerausgeber> herausgeber)
        {
            ArgumentNullException.ThrowIfNull(inhalt);
            if (herausgeber is null || herausgeber.Count == 0)
            {
                return false;
            }

            var bytes = Base64Lesen(signatur);
            if (bytes is null || bytes.Length != SignaturLaenge)
            {
                return false;
            }

            // Keys are tried in list order and the first successful verification wins. A key whose
            // coordinates do not decode, or do not form a valid point, throws; the catch below
            // takes it and moves on to the next key.
            foreach (var h in herausgeber)
            {
                try
                {
                    using var ecdsa = ECDsa.Create(new ECParameters
                    {
                        Curve = ECCurve.NamedCurves.nistP384,
                        Q = new ECPoint { X = Base64Lesen(h.X), Y = Base64Lesen(h.Y) }
                    });

                    if (ecdsa.VerifyData(inhalt, bytes, HashAlgorithmName.SHA384,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    {
                        return true;
                    }
                }
                catch (Exception x) when (x is CryptographicException or ArgumentException or PlatformNotSupportedException)
                {
                    // einzelner Schlüssel untauglich: nächster versuchen
                }
            }

            return false;
        }

        internal static byte[]? Base64Lesen(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // URL-safe '-' and '_' become '+' and '/'. Padding is stripped and then rebuilt from
            // the length: a remainder of 3 characters gets one '=' and a remainder of 2 gets two.
            // A remainder of 1 cannot come from any byte count, so it yields null.
            var roh = text.Trim().Replace('-', '+').Replace('_', '/').TrimEnd('=');
            switch (roh.Length % 4)
            {
                case 1: return null;
                case 2: roh += "=="; break;
                case 3: roh += "="; break;
            }

            try
            {
                return Convert.FromBase64String(roh);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
