/*
 * Record row holding an asset, its useful life in years, a source, two account numbers and a
 * certainty flag.
 */
namespace BribeRio.SharedModels.Tax.Euer;

public sealed record AfaTabellenEintrag(
    string Anlagegut,
    int NutzungsdauerJahre,
    string Fundstelle,
    string KontoSkr03,
    string KontoSkr04,
    bool Sicher,
    string Bemerkung);
