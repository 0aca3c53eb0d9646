namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Was die Freigabe mit einem gewünschten Lagerplatz tut, samt der betroffenen Sitzung und, bei
/// einem Konflikt mit einer anderen Kampagne, deren Id.
/// </summary>
public sealed record InventurFreigabeEintrag(
    int LagerortId,
    LagerOrt? Lagerort,
    InventurFreigabeAktion Aktion,
    LagerplatzInventur? Sitzung,
    int? AndereKampagneId = null);

/// <summary>Wer für ein Regal zuständig ist: eine Person (mit Id und Name), mehrere oder keiner.</summary>
public sealed record InventurRegalZustaendigkeit(
    InventurRegalZustaendigArt Art,
    int? PersonId,
    string Name);
