/*
 * Complaint remedies without explicit values, so they number 0 to 3 in declaration order.
 */
namespace BribeRio.SharedModels.Enums;

public enum ReklamationsLoesung
{
    PreisMindern,
    ArtikelZurueck,
    Austausch,
    Nachbesserung,
}
