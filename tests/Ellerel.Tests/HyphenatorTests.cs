/*
 * Checks that Hyphenator gives TeX pattern break offsets for an English and a German word, and
 * that an unknown tag throws ArgumentException naming languageTag.
 */
using Ellerel.Layout;

namespace Ellerel.Tests;

public class HyphenatorTests
{
    [Fact]
    public void BreaksAtTheTexPatternPoints()
    {
        Assert.Equal([2, 6, 7], Hyphenator.Get("en-US").BreakPositions("hyphenation"));
        Assert.Equal([3, 6, 10], Hyphenator.Get("de").BreakPositions("Silbentrennung"));
    }

    [Fact]
    public void RefusesAnUnsupportedLanguage()
    {
        var error = Assert.Throws<ArgumentException>(() => Hyphenator.Get("xx"));
        Assert.Equal("languageTag", error.ParamName);
    }
}
