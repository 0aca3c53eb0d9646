/*
 * Two namespace blocks: accounting assignment status, then receipt display status and stock
 * movement types in the root namespace.
 */
namespace BribeRio.SharedModels.Buchhaltung
{
    public enum KontierungStatus
    {
        NichtKontiert = 0,
        Teilkontiert = 1,
        VollstaendigKontiert = 2,
        Abweichung = 3
    }
}

namespace BribeRio.SharedModels
{
    public enum BelegAnzeigeStatus
    {
        Storniert = 0,
        Bezahlt = 1,
        Teilbezahlt = 2,
        Entwurf = 3,
        Eingegangen = 4,
        ZurPruefung = 5,
        RueckfrageOffen = 6,
        FreigabeOffen = 7,
        Freigegeben = 8,
        ZurZahlungGeplant = 9,
        Abgelehnt = 10
    }

    public enum LagerbewegungTyp
    {
        Wareneingang,
        Warenausgang,
        Umbuchung,
        Inventur,
        Korrektur,
        VerkaufRechnung,
        EinkaufBestellung,
        Rueckgabe,
        /// <summary>
        /// Belegbuchung and VerkaufStorno alias VerkaufRechnung (5) and Rueckgabe (7). Each pair of
        /// names parses to the same value, and ToString on 5 or 7 may yield either name.
        /// </summary>
        Belegbuchung = VerkaufRechnung,
        VerkaufStorno = Rueckgabe,
    }
}
