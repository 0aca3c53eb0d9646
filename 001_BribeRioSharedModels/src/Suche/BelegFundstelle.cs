using System.Collections.Generic;

namespace BribeRio.SharedModels.Suche
{
    /// <summary>
    /// Eine Fundstelle: der Einzeltreffer, den das Suchfenster unter seiner Spalte zeigt.
    /// <para>
    /// Wert, Markierungen und Auszug beziehen sich auf den einzeilig gemachten Text des
    /// getroffenen Eintrags aus dem <see cref="BelegSuchIndex"/>.
    /// </para>
    /// </summary>
    public sealed record BelegFundstelle(
        BelegSuchFeld Feld,
        int PositionNr,
        string Zusatz,
        string Wert,
        IReadOnlyList<TextBereich> Markierungen,
        SuchAusschnitt Ausschnitt,
        int AnzahlBegriffe)
    {
        /// <summary>Bereich des Feldes, also die Spalte, unter der der Treffer steht.</summary>
        public BelegFundBereich Bereich => BelegSuchFeldInfo.Bereich(Feld);

        /// <summary>Die Probe als kleiner Auszug in eine schmale Spalte.</summary>
        public SuchAusschnitt KurzerAusschnitt(int kontextVorne = 10, int maxLaenge = 48)
            => SuchMarkierung.Ausschnitt(Wert, Markierungen, kontextVorne, maxLaenge);
    }
}
