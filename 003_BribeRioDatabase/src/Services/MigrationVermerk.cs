/*
 * Records when a migration was applied and how long it took, in milliseconds.
 */
namespace BribeRio.Database.Services
{
    public sealed record MigrationVermerk(DateTime AngewandtAm, int DauerMs);
}
