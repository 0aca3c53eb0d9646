using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels.Lager.Regalfoto;

namespace BribeRio.Database;

/// <summary>
/// Datenzugriff für kamerabasierte Regalfotos im Lagerortplan.
/// </summary>
public interface ILagerFotoRepository
{
    /// <summary>
    /// Liest alle nicht gelöschten Regalfotos für die Fotoobjekt-Liste.
    /// </summary>
    Task<List<LagerFoto>> GetLagerFotosAsync();

    /// <summary>
    /// Liest ein Regalfoto ohne Bilddatei.
    /// </summary>
    Task<LagerFoto?> GetLagerFotoAsync(int fotoId);

    /// <summary>
    /// Liest das Vorschaubild oder das Orginalbild eines Regalfotos.
    /// </summary>
    Task<byte[]?> GetLagerFotoBildAsync(int fotoId, bool nurVorschau);

    /// <summary>
    /// Liest alle Markierungen eines Regalfotos.
    /// </summary>
    Task<List<LagerFotoMarkierung>> GetLagerFotoMarkierungenAsync(int fotoId);

    /// <summary>
    /// Liest alle Fotomarkierungen eines Lagerorts mit Fotoobjekt und Bildgröße.
    /// </summary>
    Task<List<LagerFotoMarkierung>> GetLagerFotoMarkierungenFuerLagerortAsync(int lagerortId);

    /// <summary>
    /// Speichert das Regalfoto, seine Bilddateien und alle geänderten Markierungen atomar.
    /// </summary>
    Task<RegalfotoSpeicherErgebnis> SpeichereRegalfotoAsync(RegalfotoSpeicherauftrag auftrag);

    /// <summary>
    /// Setzt das Regalfoto logisch zurück, sofern der erwartete Aenderungsstand noch gültig ist.
    /// </summary>
    Task<bool> LoescheLagerFotoAsync(int fotoId, int erwarteterAenderungsstand);
}
