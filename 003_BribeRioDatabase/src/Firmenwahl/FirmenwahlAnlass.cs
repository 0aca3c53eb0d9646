namespace BribeRio.Database.Firmenwahl;

/// <summary>Warum die Firmenwahl gefragt wird.</summary>
public enum FirmenwahlAnlass
{
    Fortsetzung,
    Wechsel,
}
