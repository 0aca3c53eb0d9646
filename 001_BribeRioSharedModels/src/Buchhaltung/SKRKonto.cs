/*
 * Pairs an account number with its label; ToString joins them with a dash for display.
 */
namespace BribeRio.SharedModels.Buchhaltung
{
    public class SKRKonto
    {
        public string Nummer { get; set; }
        public string Bezeichnung { get; set; }

        public SKRKonto(string nummer, string bezeichnung)
        {
            Nummer = nummer;
            Bezeichnung = bezeichnung;
        }

        public override string ToString() => $"{Nummer} – {Bezeichnung}";
    }
}
