/*
 * Defines the categories for employee qualifications, with German display text.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Values 0 to 8 are written out, so Faehigkeit is the default. Since each number is fixed,
    /// reordering the lines does not change stored meanings.
    /// </summary>
    public enum HrQualifikationKategorie
    {
        [Description("Fähigkeit")]
        Faehigkeit = 0,

        [Description("Kenntnis")]
        Kenntnis = 1,

        [Description("Zuständigkeit")]
        Zustaendigkeit = 2,

        [Description("Software")]
        Software = 3,

        [Description("Maschine")]
        Maschine = 4,

        [Description("Sprache")]
        Sprache = 5,

        [Description("Zertifikat")]
        Zertifikat = 6,

        [Description("Schulung")]
        Schulung = 7,

        [Description("Nachweis")]
        Nachweis = 8
    }
}
