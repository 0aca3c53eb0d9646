/*
 * Defines the kinds of receipt confirmation, including the single and collective EU forms, with
 * German display text.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Allgemein is 0 and the default.
    /// </summary>
    public enum EmpfangsbestaetigungArt
    {
        [Description("Allgemeine Empfangsbestätigung")]
        Allgemein = 0,

        [Description("Gelangensbestätigung – EU")]
        GelangensbestaetigungEU = 1,

        [Description("Sammel-Gelangensbestätigung")]
        SammelGelangensbestaetigung = 2
    }
}
