/*
 * Reads byte arrays from JSON leniently and always writes them as Base64. A null token gives null
 * and a bytes token is passed through. A string is read as hex after a \x prefix, otherwise as
 * Base64 when its shape allows, otherwise as plain hex. Anything that fails, and any other token,
 * becomes an empty array rather than an error.
 */
using System;
using Newtonsoft.Json;

namespace BribeRio.SharedModels.Utils
{
    public sealed class SafeByteArrayJsonConverter : JsonConverter<byte[]>
    {
        public override byte[]? ReadJson(JsonReader reader, Type objectType, byte[]? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            if (reader.TokenType == JsonToken.Bytes)
            {
                return (byte[]?)reader.Value;
            }

            if (reader.TokenType == JsonToken.String)
            {
                var raw = (string?)reader.Value ?? string.Empty;
                if (string.IsNullOrEmpty(raw))
                {
                    return Array.Empty<byte>();
                }

                // The prefix is matched ignoring case and must be followed by at least one
                // character. Bad hex after it gives an empty array without trying Base64.
                if (raw.StartsWith(@"\x", StringComparison.OrdinalIgnoreCase) && raw.Length > 2)
                {
                    return TryHexToBytes(raw.AsSpan(2), out var hexBytes) ? hexBytes : Array.Empty<byte>();
                }

                // Nur wenn die Zeichenkette wie Base64 aussieht (Länge % 4 == 0, nur Base64-Zeichen),
                // wird sie als Base64 gelesen; sonst als Hex.
                if (LooksLikeBase64(raw))
                {
                    // Base64 wins when a string is valid both ways: "00ff" gives three bytes, not
                    // the two hex bytes. The buffer allows three bytes per four characters plus
                    // slack, so 8 characters get room for 10. If decoding fails, for example on a
                    // misplaced '=', the text falls through to hex.
                    var max = (raw.Length * 3 >> 2) + 4;
                    var buffer = new byte[max];
                    if (Convert.TryFromBase64String(raw, buffer, out var written))
                    {
                        return buffer.AsSpan(0, written).ToArray();
                    }
                }

                if (TryHexToBytes(raw.AsSpan(), out var bytes))
                {
                    return bytes;
                }
                return Array.Empty<byte>();
            }

            return Array.Empty<byte>();
        }

        public override void WriteJson(JsonWriter writer, byte[]? value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteValue(Convert.ToBase64String(value));
        }

        private static bool TryHexToBytes(ReadOnlySpan<char> hex, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            // Empty or odd-length input is rejected, so "0A1" fails. Any non-hex character fails
            // the whole string instead of being skipped.
            if (hex.Length == 0 || (hex.Length % 2) != 0)
            {
                return false;
            }

            var n = hex.Length / 2;
            var arr = new byte[n];
            for (var i = 0; i < n; i++)
            {
                if (!TryHexNibble(hex[i * 2], out var hi) ||
                    !TryHexNibble(hex[i * 2 + 1], out var lo))
                {
                    return false;
                }

                // The high nibble comes first: "1f" gives 1 << 4 | 15 = 31.
                arr[i] = (byte)((hi << 4) | lo);
            }

            bytes = arr;
            return true;
        }

        private static bool TryHexNibble(char c, out int value)
        {
            if (c >= '0' && c <= '9')
            {
                value = c - '0';
                return true;
            }

            if (c >= 'a' && c <= 'f')
            {
                value = 10 + (c - 'a');
                return true;
            }

            if (c >= 'A' && c <= 'F')
            {
                value = 10 + (c - 'A');
                return true;
            }

            value = 0;
            return false;
        }
        private static bool LooksLikeBase64(string text)
        {
            // This is the same test as Length % 4 != 0. Only the alphabet and length are checked,
            // not where '=' appears, so TryFromBase64String can still reject the text.
            if ((text.Length & 3) != 0)
            {
                return false;
            }
            foreach (var c in text)
            {
                var ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                         || c == '+' || c == '/' || c == '=';
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
