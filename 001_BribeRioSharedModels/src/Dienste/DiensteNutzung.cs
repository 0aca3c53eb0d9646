using System;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Dienste;
/// <summary>Was als Dienst gezählt wird.</summary>
public enum DienstArt { Freistellen, PdfLesen }

/// <summary>Lokal = auf diesem Rechner ausgeführt; Cloud = über einen Clouddienst ausgeführt.</summary>
public enum DienstHerkunft { Lokal, Cloud }

public interface IDiensteNutzungService
{
    /// <summary>
    /// Checking and counting are separate calls. Each count records the kind of service and where
    /// it ran.
    /// </summary>
    Task<bool> DarfAufrufenAsync();
    Task ZaehleAsync(DienstArt art, DienstHerkunft herkunft);
    Task<DiensteNutzungFenster> HoleFensterAsync();
    /// <summary>
    /// The reset time is in UTC and may be null.
    /// </summary>
    DateTime? ZuruecksetzungUtc { get; }
    event Action? OnNutzungGeaendert;
}
