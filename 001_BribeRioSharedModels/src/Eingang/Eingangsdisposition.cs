/*
 * Where a received item is routed next, in steps of ten; zero leaves it unresolved.
 */
namespace BribeRio.SharedModels.Eingang
{
    public enum Eingangsdisposition
    {
        Ungeklaert = 0,
        Lager = 10,
        Service = 20,
        Retoure = 30,
        LeihOderAustausch = 40,
        InterneRueckgabe = 50,
        Quarantaene = 60,
        Rueckweisung = 70
    }
}
