namespace BribeRio.SharedModels.Positionen;

/// <summary>Eine Belegzeile ohne Betrag: ohne Menge oder ohne Preis (Beträge unter 0,0001 zählen als keine).</summary>
public static class ZeileOhneBetrag
{
    private const decimal Null = 0.0001m;

    public static bool Ist(DokumentPositionSnapshot? p) =>
        p is null
        || Math.Abs(p.Anzahl) < Null
        || (Math.Abs(p.EinzelpreisNetto) < Null && Math.Abs(p.EinzelpreisBrutto) < Null);
}
