/*
 * Holds OssAktiv, VierAugenPflicht and two lists. The lists have no default and stay null until
 * they are set, which Entpacke does on both of its paths.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax
{
    public class OssKonfigurationsStand
    {
        public IEnumerable<VatEstablishment> Niederlassungen { get; set; }

        public bool OssAktiv { get; set; }

        public IEnumerable<OssRegistration> Registrierungen { get; set; }

        public bool VierAugenPflicht { get; set; }
    }
}
