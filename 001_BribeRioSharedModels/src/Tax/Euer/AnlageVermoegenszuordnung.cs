namespace BribeRio.SharedModels.Tax.Euer;

public enum AnlageVermoegenszuordnung
{
    GepruefterGrundstuecksanteil,
    NotwendigesBV,
    GewillkuertesBV,
    Privatvermoegen
}
