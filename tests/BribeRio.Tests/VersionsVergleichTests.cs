/*
 * Checks that VersionsVergleich.Lies strips a leading "v" and a hyphen suffix, and returns null
 * for text without a version.
 */
using BribeRio.SharedModels.Update;
using Xunit;

namespace BribeRio.Tests;

public class VersionsVergleichTests
{
    [Fact]
    public void Lies_NimmtFuehrendesVUndSuffixWeg()
    {
        Assert.Equal(new Version(1, 4, 0, 0), VersionsVergleich.Lies("v1.4.0-beta"));
        Assert.Null(VersionsVergleich.Lies("Unsinn"));
    }
}
