/*
 * Names four ways a complaint can be settled, numbered 0–3 implicitly.
 */
namespace BribeRio.SharedModels.Enums;

public enum ReklamationsLoesung
{
    PreisMindern,
    ArtikelZurueck,
    Austausch,
    Nachbesserung
}
