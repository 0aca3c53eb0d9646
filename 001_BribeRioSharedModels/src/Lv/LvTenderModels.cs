/*
 * Lists the element kinds of an Lv tender and the statuses an Lv position can carry; Normal is the
 * default.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BribeRio.SharedModels.Lv;

public enum LvElementTyp
{
    Bereich,
    Kapitel,
    Titel,
    Position,
    Unterposition,
    Textposition,
    Hinweis,
}

public enum LvPosStatus
{
    Normal,
    Alternative,
    Bedarfspos,
    Eventuell,
    Entfaellt,
}
