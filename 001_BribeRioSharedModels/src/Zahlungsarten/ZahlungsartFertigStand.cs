namespace BribeRio.SharedModels.Zahlungsarten {
    /// <summary>Wie der bisherige Stand einer fertigen Zahlungsart auf dem Bildschirm steht: der Begriff, ob er sichtbar ist und ob er sich ausblenden laesst.</summary>
    public sealed record ZahlungsartFertigStand(ZahlungsartBegriff Begriff, bool Sichtbar, bool Ausblendbar);
}
