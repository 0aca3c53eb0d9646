/*
 * Address-splitting result; Erfolg is implicitly 0 and so is the default value.
 */
using System.Text.Json;

namespace BribeRio.SharedModels.Versand
{
    public enum AdressZerlegungStatus
    {
        Erfolg,
        Leer,
        KeineHausnummer
    }
}
