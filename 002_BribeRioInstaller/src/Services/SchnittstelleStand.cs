namespace BribeRio.Installer.Services;

/// <summary>Stand der Schnittstelle auf diesem Rechner und das angebotene Update.</summary>
public sealed record SchnittstelleStand(bool Installiert, string? Fassung, bool EinrichtungDa, bool DienstVorhanden, bool DienstLaeuft, string? AngebotFassung, string? AngebotsFehler);

/// <summary>Ergebnis eines Vorgangs an der Schnittstelle, mit Code und Details.</summary>
public sealed record SchnittstelleAusgang(bool Ok, string Code, string? Details = null);
