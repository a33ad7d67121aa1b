/*
 * Checks the short folder names. IsValid accepts only names of exactly the given length made of
 * lower-case letters and digits that are not device names. Candidate returns the same name for the
 * same id, length and attempt number.
 */
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Tests;

public sealed class CompactNamesTests
{
    [Theory]
    [InlineData("a1b2", true)]
    [InlineData("coma", true)]   // "com" without a digit is an ordinary name
    [InlineData("A1b2", false)]  // upper case
    [InlineData("a-b2", false)]
    [InlineData("a1b", false)]   // wrong length
    [InlineData("com7", false)]
    [InlineData("lpt1", false)]
    public void IsValid_AcceptsOnlyLowerAlphanumericNonDeviceNames(string value, bool expected) => Assert.Equal(expected, CompactNames.IsValid(value, 4));

    [Fact]
    public void Candidate_IsStablePerAttemptAndUsesTheAlphabet()
    {
        var id = Guid.NewGuid().ToString("N");
        Assert.Equal(CompactNames.Candidate(id, 4, 3), CompactNames.Candidate(id, 4, 3));
        var names = Enumerable.Range(0, 20).Select(i => CompactNames.Candidate(id, 4, i)).ToArray();
        // Twenty attempts must give more than fifteen different names, so a few repeats are
        // tolerated.
        Assert.True(names.Distinct().Count() > 15);
        Assert.All(names, n => Assert.Matches("^[0-9a-z]{4}$", n));
    }
}
