/*
 * Five interest kinds, with Unbestimmt as the default for an open choice.
 */
namespace BribeRio.SharedModels.Tax.Euer.Formular;

public enum SzZinsart2026
{
    Unbestimmt,
    AndereBetriebsausgaben,
    Privat,
    Uebrige,
    Anlagevermoegen
}
