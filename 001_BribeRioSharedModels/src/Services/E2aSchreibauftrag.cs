using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Services
{
    public class E2aSchreibauftrag
    {
        public int DokumentId { get; set; }

        public string ErwarteteMarke { get; set; } = string.Empty;

        public IReadOnlyList<DokumentPositionSnapshot> NeuePositionen { get; set; }
    }
}
