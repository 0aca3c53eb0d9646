/*
 * Says whether an interface release covers a whole area or a single table; Bereich is member 0 and
 * therefore the default.
 */
using BribeRio.SharedModels.FileCabinet;
using BribeRio.SharedModels.Lv;
using BribeRio.SharedModels.Reklamationen;
using BribeRio.SharedModels.RechnungsRadar;
using BribeRio.SharedModels.Mcp;
using BribeRio.SharedModels.Mahnwesen;
using BribeRio.SharedModels.Lokal;
using BribeRio.SharedModels.Licensing.Dtos;

namespace BribeRio.SharedModels.Schnittstelle;

public enum SchnittstelleFreigabeArt
{
    Bereich,
    Tabelle,
}
