using System.Globalization;

namespace BribeRio.SharedModels.Services
{
    /// <summary>Deterministische Identität für den Vollstorno-Entwurf: dieselbe Firma und dasselbe
    /// Original ergeben stets dieselbe Identität.</summary>
    public static class KorrekturEntwurfIdentitaet
    {
        // Fester Namensraum; darf nie geändert werden, sonst findet ein bereits angelegter Entwurf
        // nicht mehr zu seiner Identität zurück.
        private static readonly Guid Namensraum = Guid.Parse("6c1f8d3a-92e5-5b47-8a06-4d21c9e7b3f0");

        /// <summary>Deterministische Identität des Vollstorno-Entwurfs zu <paramref name="originalDokumentId"/>
        /// innerhalb der Firma <paramref name="firmaId"/>; beide Kennungen müssen positiv sein.</summary>
        public static Guid FuerVollstorno(int firmaId, int originalDokumentId)
        {
            // Non-positive ids throw, so no identity is ever derived from them.
            if (firmaId <= 0) { throw new ArgumentOutOfRangeException(nameof(firmaId)); }
            if (originalDokumentId <= 0) { throw new ArgumentOutOfRangeException(nameof(originalDokumentId)); }
            // The prefix, the separators and the invariant culture are part of the identity.
            // Changing any of them gives different GUIDs for drafts that already exist.
            return PositionsSeed.AusSeed(Namensraum,
                string.Create(CultureInfo.InvariantCulture, $"VOLLSTORNO|{firmaId}|{originalDokumentId}"));
        }
    }
}
