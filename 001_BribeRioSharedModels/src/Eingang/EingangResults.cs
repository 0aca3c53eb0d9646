/*
 * Three sealed positional records each pair an outcome with a reason code, and compare by value.
 */
namespace BribeRio.SharedModels.Eingang;

/// <summary>
/// Also carries an availability status.
/// </summary>
public sealed record WerkstattfreigabeErgebnis(
    bool IstFreigegeben,
    WerkstattfreigabeCode Begruendungscode,
    ServiceVerfuegbarkeitStatus Verfuegbarkeit);

public sealed record ServiceanfrageValidierungErgebnis(
    bool IstGueltig,
    ServiceanfrageValidierungCode Begruendungscode);

/// <summary>
/// Reports its outcome as a status value instead of a bool.
/// </summary>
public sealed record EingangserfordernisErgebnis(
    EingangserfordernisStatus Status,
    EingangserfordernisGrund Grund);
