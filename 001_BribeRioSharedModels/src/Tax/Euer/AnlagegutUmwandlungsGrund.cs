/*
 * Whether an item can become an asset entry. Umwandelbar (0) means it can, and each other value
 * names a reason it cannot.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum AnlagegutUmwandlungsGrund
    {
        Umwandelbar = 0,

        KeinAnlagegut = 1,

        MethodeNichtRechenbar = 2,

        NutzungsdauerUnbrauchbar = 3,

        BemessungsgrundlageUnbrauchbar = 4,

        AbgangUnbrauchbar = 5,

        BetrieblicherAnteilUnbrauchbar = 6,

        GwgGrenzeNichtHinterlegt = 7,

        GwgUeberDerGrenze = 8,

        GehoertInSammelposten = 9,
    }
}
