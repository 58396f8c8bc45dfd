/*
 * Unit tests for the platform-free helpers: preview card geometry, modifier names, Windows path
 * rules, pointer-movement bounds, process folders and the diagnostic switch. Each test calls the
 * static helpers directly, and the last one swaps the shared diagnostic sink and puts it back, so
 * it leaves global state as it found it.
 */
using Hoveur.Core;
using Xunit;

namespace Hoveur.Tests;

public class CoreTests
{
    [Fact]
    public void PreviewLayoutClampsAndKeepsTheCaptionOffThePicture()
    {
        Assert.Equal(PreviewLayout.MinWidth, PreviewLayout.SizeForWidth(0).Width);
        Assert.Equal(PreviewLayout.MaxWidth, PreviewLayout.SizeForWidth(1e6).Width);

        // 220 wide gives a height of 220 × 0.75 = 165.
        var size = PreviewLayout.SizeForWidth(220);
        Assert.Equal(new Size(220, 165), size);
        // With a caption the bar spans Y 4 to 24, and the picture starts at 28 and is 129 high,
        // ending at 157, below the card's 165.
        var picture = PreviewLayout.Image(size, caption: true);
        var caption = PreviewLayout.Caption(size);
        Assert.True(caption.Y + caption.Height <= picture.Y);
        Assert.True(picture.Y + picture.Height <= size.Height);
        // Without a caption the picture takes the bar's room.
        Assert.True(PreviewLayout.Image(size, caption: false).Height > picture.Height);
        Assert.True(PreviewLayout.DecodePixels(size) <= size.Width);
    }

    [Fact]
    public void ModifierNamesParseBackAndManglingGivesNone()
    {
        Assert.Equal(HoverModifier.Control, HoverModifierInfo.Parse(HoverModifier.Control.ToString()));
        // None of the enum names equals these, so FirstOrDefault falls back to the default, None;
        // "2" checks that a number is not read as a member's value.
        Assert.Equal(HoverModifier.None, HoverModifierInfo.Parse("Ctrl+"));
        Assert.Equal(HoverModifier.None, HoverModifierInfo.Parse("2"));
        Assert.Equal(HoverModifier.None, HoverModifierInfo.Parse(null));
        Assert.Equal(0, HoverModifierInfo.VirtualKey(HoverModifier.None));
        Assert.Equal(0x12, HoverModifierInfo.VirtualKey(HoverModifier.Alt));
    }

    [Theory]
    [InlineData(@"C:\shots\cat.png", true)]
    [InlineData("c:/shots/cat.png", true)]
    [InlineData(@"\\server\share\cat.png", true)]
    [InlineData(@"shots\cat.png", false)]
    [InlineData(@"C:cat.png", false)]
    [InlineData(@"\shots\cat.png", false)]
    [InlineData(@"\\\cat.png", false)]
    public void WindowsPathIsAbsolute(string path, bool absolute) => Assert.Equal(absolute, WindowsPath.IsAbsolute(path));

    [Fact]
    public void PointerMovesEndAPreviewOnlyPastTheirBounds()
    {
        // A 6-pixel drift stays within the half line of 10, and a 20-pixel one leaves it.
        Assert.False(HoverGeometry.MovedOffLine(100, 106));
        Assert.True(HoverGeometry.MovedOffLine(100, 80));
        Assert.True(HoverGeometry.AnswerStillApplies(10, 10, 12, 9));
        Assert.False(HoverGeometry.AnswerStillApplies(10, 10, 40, 10));
    }

    [Fact]
    public void ProcessRootsNameTheExecutablesFolderAndNeverThrow()
    {
        Assert.Equal([Path.GetDirectoryName(Environment.ProcessPath)!], ProcessRoots.Directories((uint)Environment.ProcessId));
        Assert.Empty(ProcessRoots.Directories(0));
        // No running process is expected to have this id, so the lookup's exception is caught and
        // an empty list comes back.
        Assert.Empty(ProcessRoots.Directories(int.MaxValue));
    }

    [Fact]
    public void DiagnosticsReachTheSinkOnlyWhenVerbose()
    {
        var lines = new List<string>();
        var sink = Diagnostics.Sink;
        // With Verbose expected off here, "quiet" is dropped and only "heard" reaches the list;
        // the finally restores both the sink and the switch for other tests.
        Diagnostics.Sink = lines.Add;
        try
        {
            Diagnostics.Log("quiet");
            Diagnostics.Verbose = true;
            Diagnostics.Log("heard");
        }
        finally
        {
            Diagnostics.Verbose = false;
            Diagnostics.Sink = sink;
        }
        Assert.Equal(["heard"], lines);
    }
}
