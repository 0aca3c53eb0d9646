using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services
{
    /// <summary>Wer im Freigabe-Workflow handelt und was er darf.</summary>
    public sealed class FreigabeKontext
    {
        public Guid UserId { get; init; }
        public string? UserName { get; init; }
        public long? RoleId { get; init; }
        public bool IstAdminOderOwner { get; init; }
        public bool HatPruefenRecht { get; init; }
        public bool HatFreigebenRecht { get; init; }
    }

    /// <summary>Ob eine Aktion erlaubt ist, sonst warum nicht, und der Status danach.</summary>
    public sealed record FreigabePruefErgebnis(bool Erlaubt, string? Grund, FreigabeStatus NeuerStatus);
}
