/*
 * Checks worked cases of WordWrap.Wrap: width 7 with a "> " prefix, a double space collapsed, and
 * a trailing space or blank line adding no empty line.
 */
using BravaLor.Sleuth;
using Xunit;

public class WordWrapTests
{
    [Fact]
    public void WrapsLongLinesWithAPrefix()
    {
        Assert.Equal("> aaa bbb\n> ccc\n> short", WordWrap.Wrap("aaa  bbb ccc\r\nshort", 7, "> "));
    }

    [Fact]
    public void KeepsTheLastWordOfALineEndingInASpace()
    {
        Assert.Equal("hello\nworld", WordWrap.Wrap("hello world ", 8));
        Assert.Equal("", WordWrap.Wrap("          ", 8));
    }
}
