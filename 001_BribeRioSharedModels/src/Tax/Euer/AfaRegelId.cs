/*
 * Text keys for the Afa rule values, one constant per rule: the GWG limits, the Sammelposten band
 * and years, a degressive rate and cap, an e-vehicle special rule, a 7G profit limit, a hardware
 * useful life and a disposal rule. Every key starts with AFA-.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public static class AfaRegelId
    {
        public const string GwgGrenze = "AFA-GWG-GRENZE";
        public const string GwgAufzeichnungsgrenze = "AFA-GWG-AUFZEICHNUNGSGRENZE";
        public const string SammelpostenUntergrenze = "AFA-SAMMELPOSTEN-UNTERGRENZE";
        public const string SammelpostenObergrenze = "AFA-SAMMELPOSTEN-OBERGRENZE";
        public const string SammelpostenJahre = "AFA-SAMMELPOSTEN-JAHRE";
        public const string DegressivSatz = "AFA-DEGRESSIV-SATZ";
        public const string DegressivDeckel = "AFA-DEGRESSIV-DECKEL";
        public const string EFahrzeugSonderabschreibung = "AFA-EFAHRZEUG-SONDERABSCHREIBUNG";
        public const string InvestitionsabzugGewinngrenze = "AFA-7G-GEWINNGRENZE";
        public const string NutzungsdauerComputerhardware = "AFA-ND-COMPUTERHARDWARE";
        public const string AbgangJahresscheibe = "AFA-ABGANG-JAHRESSCHEIBE";
    }
}
