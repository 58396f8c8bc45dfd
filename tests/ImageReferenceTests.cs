/*
 * Tests for finding image references in text and resolving them to paths, run against small
 * temporary folders of empty files. They follow the app's lookup: locate a reference at an offset,
 * rejoin wrapped lines, undo recognition spacing, then resolve through the base folder and
 * AdditionalRoots, with one test setting and resetting that shared list.
 */
using Hoveur.Core;
using Xunit;

namespace Hoveur.Tests;

/// <summary>In one class, so the tests that set AdditionalRoots run in turn with the others.</summary>
public class ImageReferenceTests
{
    /// <summary>A new folder holding empty files at the given relative paths.</summary>
    static string Folder(params string[] files)
    {
        // Each call makes a new uniquely named folder, so tests never see each other's files.
        var folder = Directory.CreateTempSubdirectory("hoveur").FullName;
        foreach (var file in files)
        {
            var path = Path.Combine(folder, file);
            // Parent folders come first so nested paths like "img/cat.png" can be written; an
            // empty file suffices, since resolving only checks that it exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "");
        }
        return folder;
    }

    [Fact]
    public void AccessibilityTextUnderThePointerResolvesAgainstTheBaseFolder()
    {
        var folder = Folder("img/cat.png");
        var text = "The diagram is in img/cat.png for now.";

        var reference = ImageReference.ReferenceAt(text, text.IndexOf("cat", StringComparison.Ordinal));

        Assert.Equal("img/cat.png", reference);
        Assert.Equal(Path.Combine(folder, "img/cat.png"), ImageReference.Previewable(reference!, folder));
    }

    [Fact]
    public void PathWrappedOverLinesIsRejoined()
    {
        // The offset lands on the "a" of "img/ca", which carries no extension, so a plain lookup
        // finds nothing.
        var text = "Report\nsaved as img/ca\nt.png today\nlater";
        var offset = text.IndexOf("ca", StringComparison.Ordinal) + 1;

        Assert.Null(ImageReference.ReferenceAt(text, offset));
        // The first three text lines join into "Reportsaved as img/cat.png today", and the offset
        // becomes 6 from the first line plus 14 into its own, 20, inside the match starting at 15.
        Assert.Equal("img/cat.png", ImageReference.ReferenceAcrossWrappedLines(text, offset));
        var crlf = text.Replace("\n", "\r\n");
        // Here the offset opens its line, so the second to fourth lines are joined and the offset
        // maps to 15, just past "img/ca".
        Assert.Equal("img/cat.png", ImageReference.ReferenceAcrossWrappedLines(crlf, crlf.IndexOf("t.png", StringComparison.Ordinal)));
    }

    [Fact]
    public void RecognisedLineIsNormalisedLooselyMatchedAndMustExist()
    {
        var folder = Folder("My Cats/cat.png");
        var line = ImageReference.NormaliseRecognition("open \"My Cats / cat . png\" now");

        Assert.Equal("open \"My Cats/cat.png\" now", line);
        // The strict pattern allows no space in a name, so it finds only "Cats/cat.png", which
        // does not exist under the folder.
        Assert.Null(ImageReference.ResolveExisting(ImageReference.Matches(line).Single().Value, folder));
        var loose = ImageReference.LooseMatches(line).Single().Value;
        Assert.Equal("My Cats/cat.png", loose);
        Assert.Equal(Path.Combine(folder, loose), ImageReference.ResolveExisting(loose, folder));
        Assert.Null(ImageReference.ResolveExisting("My Cats/dog.png", folder));
        // Separator spaces go first, which also takes the space after the colon and leaves "C:\"
        // for the colon rule.
        Assert.Equal(@"C:\shots\cat.png", ImageReference.NormaliseRecognition(@"C: \ shots \ cat . png"));
    }

    [Fact]
    public void OffsetOutsideAnyReferenceGivesNull()
    {
        var text = "cat.png and more";
        // Offset 7 is the match's end, which counts as inside; offset 9 is past it.
        Assert.Equal("cat.png", ImageReference.ReferenceAt(text, 7));
        Assert.Null(ImageReference.ReferenceAt(text, 9));
        Assert.Null(ImageReference.ReferenceAcrossWrappedLines("one\ntwo.txt\nthree", 5));
    }

    [Theory]
    [InlineData(@"see (C:\shots\cat.png).", @"C:\shots\cat.png")]
    [InlineData("![logo](https://example.com/a/logo.png)", "https://example.com/a/logo.png")]
    [InlineData("src=\"..\\img\\cat.JPG\", then", @"..\img\cat.JPG")]
    [InlineData(@"at \\server\share\cat.gif!", @"\\server\share\cat.gif")]
    [InlineData("file:///C:/shots/cat.tiff;", "file:///C:/shots/cat.tiff")]
    [InlineData("img/\ncat.png", "cat.png")]
    public void SurroundingPunctuationIsLeftOut(string text, string reference)
        => Assert.Equal(reference, ImageReference.Matches(text).Single().Value);

    [Fact]
    public void NoReferenceInsideLongerNames()
    {
        // Each candidate fails a boundary: ".txt" or "s" runs on after the extension, "x" precedes
        // the drive, and .svg is not a listed extension.
        Assert.Empty(ImageReference.Matches("cat.png.txt C:\\x.pngs xC:\\a.png cat.svg"));
    }

    [Fact]
    public void RelativePathFoundThroughAdditionalRoots()
    {
        var baseDirectory = Folder();
        var root = Folder("cat.png");
        Assert.Null(ImageReference.Previewable("cat.png", baseDirectory));
        // These are searched after the base folder, in order; the empty first root checks that the
        // search goes on past a root without the file.
        ImageReference.AdditionalRoots = [Folder(), root];
        try
        {
            Assert.Equal(Path.Combine(root, "cat.png"), ImageReference.Previewable("cat.png", baseDirectory));
            Assert.Equal(Path.Combine(root, "cat.png"), ImageReference.Previewable("cat.png", null));
        }
        finally
        {
            // Reset so the other tests in this class resolve against the base folder alone.
            ImageReference.AdditionalRoots = [];
        }
    }

    [Fact]
    public void NonImageIsRefusedUnlessLenient()
    {
        var folder = Folder("notes.txt");
        Assert.Null(ImageReference.Previewable("notes.txt", folder));
        // The extension check comes before the absolute-path shortcut, so even an absolute path is
        // refused.
        Assert.Null(ImageReference.Previewable(@"C:\shots\notes.txt", folder));
        Assert.Equal(Path.Combine(folder, "notes.txt"), ImageReference.Previewable("notes.txt", folder, lenient: true));
    }

    [Fact]
    public void RemoteReferencesAreToldFromLocalOnes()
    {
        Assert.True(ImageReference.IsRemote("https://example.com/cat.png"));
        Assert.True(ImageReference.IsRemote(@"\\server\share\cat.png"));
        Assert.False(ImageReference.IsRemote(@"C:\shots\cat.png"));
        Assert.False(ImageReference.IsRemote("file:///C:/shots/cat.png"));

        // Absolute and remote references stand as they are, unchecked; a file: URL as its path.
        Assert.Equal(@"\\server\share\cat.png", ImageReference.Previewable(@"\\server\share\cat.png", null));
        Assert.Equal("https://example.com/cat.png", ImageReference.ResolveExisting("https://example.com/cat.png", null));
        Assert.Equal("/tmp/cat.png", ImageReference.Previewable("file:///tmp/cat.png", null));
        Assert.Null(ImageReference.ResolveExisting(@"C:\shots\cat.png", null));
    }
}
