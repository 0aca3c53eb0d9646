/*
 * Describes one downloadable validator bundle as read from the JSON manifest. The installer
 * compares Version with its marker, downloads from BundleUrl and checks the file against Sha256.
 */
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Services.ERechnung
{
    public sealed class ValidatorBundleManifest
    {
        [JsonPropertyName("version")]      public string Version { get; set; } = "";
        [JsonPropertyName("bundleUrl")]    public string BundleUrl { get; set; } = "";
        [JsonPropertyName("sha256")]       public string Sha256 { get; set; } = "";
        [JsonPropertyName("sizeBytes")]    public long SizeBytes { get; set; }
        [JsonPropertyName("validatorVersion")] public string ValidatorVersion { get; set; } = "";
        [JsonPropertyName("configVersion")]    public string ConfigVersion { get; set; } = "";
        [JsonPropertyName("jreVersion")]       public string JreVersion { get; set; } = "";

        /// <summary>
        /// A JSON null literal deserialises to null and becomes a FormatException; malformed JSON
        /// throws from the serializer itself.
        /// </summary>
        public static ValidatorBundleManifest Parse(string json)
            => System.Text.Json.JsonSerializer.Deserialize<ValidatorBundleManifest>(json)
               ?? throw new System.FormatException("Ungültiges Validator-Manifest.");
    }
}
