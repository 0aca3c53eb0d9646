using System.Collections.Generic;

namespace BribeRio.SharedModels.Zahlungsarten {
    /// <summary>Die volle Uebersicht fuer den Bildschirm. Sie traegt die Entscheidung „darf der Lauf einstellen / der Kunde aendern?“ als zwei ausgerechnete Felder mit—der Bildschirm wertet sie nur aus.</summary>
    public sealed record ZahlungsartenUebersicht(bool Eingerichtet, IReadOnlyList<ZahlungsartFertigStand> Fertige, IReadOnlyList<ZahlungsartZeile> Eigene, IReadOnlyDictionary<ZahlungsartKontext, IReadOnlyList<string>> Sterne, bool DarfEinstellen = false, bool DarfKundenAendern = false);
}
