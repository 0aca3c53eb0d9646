namespace BribeRio.Database.Firmenwahl;

/// <summary>Was die automatische Anmeldung als Nächstes verlangt.</summary>
public enum AutoAnmeldung
{
    FirmaWaehlen,
    GeraetBestaetigen,
}
