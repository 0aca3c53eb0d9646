using System.Collections.Generic;

namespace BribeRio.SharedModels.Zahlungsarten {
    /// <summary>Das Ergebnis des Klick-Moments: die Eintraege, die der Kunde anklicken darf, und ob die Zahlungsarten eingerichtet bzw. eigene moeglich sind.</summary>
    public sealed record ZahlungsartAuswahl(IReadOnlyList<ZahlungsartEintrag> Eintraege, bool Eingerichtet, bool EigeneMoeglich);
}
