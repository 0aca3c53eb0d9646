
namespace BribeRio.SharedModels.Tax
{
    public class OssVollstaendigkeit
    {
        public List<object> Fehlend { get; set; }

        public string Fehler { get; set; } = string.Empty;

        public bool Geprueft { get; set; }

        public string Nacherfassbar { get; set; } = string.Empty;

        public string Sperrend { get; set; } = string.Empty;

        public string ZuKlaeren { get; set; } = string.Empty;
    }
}
