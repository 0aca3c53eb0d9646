using System;

namespace BribeRio.SharedModels.Services
{
    public class E2aSchreibauftrag
    {
        public int DokumentId { get; set; }

        public string ErwarteteMarke { get; set; } = string.Empty;

        public IO.Stream NeuePositionen { get; set; }
    }
}
