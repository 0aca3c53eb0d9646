/*
 * Asset assignment: checked land share, NotwendigesBV, GewillkuertesBV or private assets; numbered
 * from 1.
 */
namespace BribeRio.SharedModels.Tax.Euer;

public enum AnlageVermoegenszuordnung
{
    GepruefterGrundstuecksanteil = 1,
    NotwendigesBV,
    GewillkuertesBV,
    Privatvermoegen
}
