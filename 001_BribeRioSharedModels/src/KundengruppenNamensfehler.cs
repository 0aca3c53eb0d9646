/*
 * Outcomes of checking a customer group name: none, empty, too long, taken.
 */
namespace BribeRio.SharedModels;

public enum KundengruppenNamensfehler
{
    Keiner,
    Leer,
    ZuLang,
    Vergeben
}
