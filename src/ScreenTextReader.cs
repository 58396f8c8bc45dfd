using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Hoveur.Core;

using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Hoveur.App;

/// <summary>
/// Recovers the text a hover was over, by whichever route has it.
///
/// There are two routes. An application that publishes accessibility supplies
/// the text itself. For any other application, the screen around the pointer
/// is read with text recognition.
/// </summary>
public static class ScreenTextReader
{
    /// <summary>
    /// A strip wide and short around the pointer, so that a long path on one line is captured whole
    /// while little of the lines above and below comes with it. Once magnified it must still fit the
    /// recogniser, so the width is narrowed where it would not.
    /// </summary>
    private static readonly System.Drawing.Size StripSize = new(2400, 64);
    /// <summary>
    /// Capture height is magnified up to at least this; with the 64-pixel strip the scale is
    /// ceil(96 / 64) = 2, and a strip clipped to 30 pixels at a screen edge gets ceil(96 / 30) = 4.
    /// </summary>
    private const int LegibleHeight = 96;

    /// <summary>
    /// Created once per process; null means recognition is off for the whole run, and every
    /// recognition entry point checks it first.
    /// </summary>
    private static readonly OcrEngine? Engine = CreateEngine();

    /// <summary>
    /// Guarded: where the API is absent, creating the engine throws, and the reader
    /// goes without recognition.
    /// </summary>
    private static OcrEngine? CreateEngine()
    {
        try
        {
            // The engine follows the user's profile languages.
            return OcrEngine.TryCreateFromUserProfileLanguages();
        }
        catch (Exception e) when (e is TypeLoadException or PlatformNotSupportedException or InvalidOperationException)
        {
            Diagnostics.Log($"[ocr] unavailable: {e.Message}");
            return null;
        }
    }

    public static bool IsAvailable => Engine is not null;

    /// <summary>The deepest accessibility element at a point; null where none answers.</summary>
    public static AutomationElement? ElementAt(System.Drawing.Point point)
    {
        try
        {
            // UI Automation takes screen coordinates as a System.Windows.Point, hence the
            // conversion from the Forms point.
            return AutomationElement.FromPoint(new System.Windows.Point(point.X, point.Y));
        }
        catch (Exception e) when (e is ElementNotAvailableException or ArgumentException or COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// A path or reference for the hover, the caller then proving it exists.
    ///
    /// The text around the point is tried first, and a path that was wrapped across
    /// lines is joined again. After that, the element's own identity is tried.
    /// </summary>
    public static string? ImageAt(AutomationElement element, System.Drawing.Point point, string baseDirectory)
    {
        if (TextAround(element, point) is var (text, offset))
        {
            // A reference found at the offset wins, but only where it resolves; otherwise the
            // wrapped-line join gets its chance.
            if (ImageReference.ReferenceAt(text, offset) is { } reference &&
                ImageReference.Previewable(reference, baseDirectory) is { } fromText)
            {
                return fromText;
            }
            if (ImageReference.ReferenceAcrossWrappedLines(text, offset) is { } joined)
            {
                if (ImageReference.Previewable(joined, baseDirectory) is { } rejoined)
                {
                    Diagnostics.Log($"  [uia] rejoined a wrapped path -> {joined}");
                    return rejoined;
                }
            }
        }
        // Reached both when the element publishes no text and when its text held nothing
        // previewable.
        return FromIdentity(element, baseDirectory);
    }

    /// <summary>
    /// The text around a point, the offset being the boundary between the characters
    /// left and right of it.
    /// </summary>
    private static (string Text, int Offset)? TextAround(AutomationElement element, System.Drawing.Point point)
    {
        try
        {
            if (!element.TryGetCurrentPattern(TextPattern.Pattern, out var pattern) ||
                pattern is not TextPattern text)
            {
                return null;
            }
            if (text.RangeFromPoint(new System.Windows.Point(point.X, point.Y)) is not { } under)
            {
                return null;
            }
            var around = under.Clone();
            // Widening from the range under the pointer, which may be a single character or empty,
            // to the whole line it sits on.
            around.ExpandToEnclosingUnit(TextUnit.Line);
            // Whole lines, two on each side, so that a path the control wrapped
            // arrives with its continuation.
            around.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Line, -2);
            around.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Line, 2);
            // Text is capped at 4096 characters, so a very long document yields only the first
            // part of the five lines.
            var value = around.GetText(4096);
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            var before = around.Clone();
            // The range from the start of the lines to the start of the pointer's range; its
            // length is the pointer's offset within the text.
            before.MoveEndpointByRange(TextPatternRangeEndpoint.End, under, TextPatternRangeEndpoint.Start);
            var offset = before.GetText(4096).Length;
            // Clamped because the two GetText calls are capped separately and the element may
            // change between them, so the offset could exceed the text.
            return (value, Math.Clamp(offset, 0, value.Length));
        }
        catch (Exception e) when (e is ElementNotAvailableException or InvalidOperationException
            or ArgumentException or COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// For content that publishes no text: the element's name, help text and id
    /// are searched for a reference, an image element being judged more leniently.
    /// </summary>
    private static string? FromIdentity(AutomationElement element, string baseDirectory)
    {
        try
        {
            // An Image control passes the lenient flag to Previewable, so a bare name on it may be
            // accepted where text would not be.
            var isImage = Equals(element.Current.ControlType, ControlType.Image);
            foreach (var candidate in new[]
            {
                element.Current.Name, element.Current.HelpText, element.Current.AutomationId,
            })
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }
                // The first regex match in the candidate is tried; with no match the whole trimmed
                // string is tried as it stands.
                if (ImageReference.Previewable(
                        ImageReference.Matches(candidate).FirstOrDefault()?.Value ?? candidate.Trim(),
                        baseDirectory, isImage) is { } reference)
                {
                    return reference;
                }
            }
            return null;

        }
        catch (Exception e) when (e is ElementNotAvailableException or COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// The element's own directory, for a relative reference.
    ///
    /// Taken from the element's value where that is an absolute path: the directory
    /// itself, or the one containing the file. A failure of any kind is absent,
    /// never an error.
    /// </summary>
    public static string? DocumentDirectory(AutomationElement element)
    {
        try
        {
            if (!element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) ||
                pattern is not ValuePattern value)
            {
                return null;
            }
            var candidate = value.Current.Value;
            if (string.IsNullOrWhiteSpace(candidate) || !WindowsPath.IsAbsolute(candidate))
            {
                return null;
            }
            // The value may name a folder itself, or a file whose folder is wanted.
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
            var containing = Path.GetDirectoryName(candidate);
            return containing is not null && Directory.Exists(containing) ? containing : null;
        }
        catch (Exception e) when (e is ElementNotAvailableException or InvalidOperationException
            or ArgumentException or COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the region around the pointer with Windows' own OCR. The text is returned
    /// for the caller to test as a path; no language interpretation happens here.
    ///
    /// The capture is magnified to a legible height first.
    /// </summary>
    public static async Task<string?> RecogniseAt(System.Drawing.Point point, string baseDirectory)
    {
        if (Engine is null)
        {
            return null;
        }
        var strip = StripAround(point);
        // Integer scale of at least 1; a strip already at or above the legible height is
        // recognised unscaled.
        var scale = Math.Max(1, (int)Math.Ceiling((double)LegibleHeight / strip.Height));
        // The recogniser refuses an image larger than its maximum dimension, so a strip too wide
        // once magnified is narrowed about the pointer to what fits.
        var fits = (int)OcrEngine.MaxImageDimension / scale;
        if (strip.Width > fits)
        {
            strip = new(Math.Clamp(point.X - fits / 2, strip.Left, strip.Right - fits), strip.Y,
                fits, strip.Height);
        }
        using var capture = Win32.CaptureStrip(strip);
        if (capture is null)
        {
            return null;
        }
        using Bitmap? magnified = scale > 1 ? Magnify(capture, scale) : null;

        var result = await Recognise(magnified ?? capture);
        if (result is null)
        {
            return null;
        }

        // The pointer in the recognised image's coordinates: relative to the strip, then scaled
        // like the image.
        var pointerX = (point.X - strip.X) * scale;
        var pointerY = (point.Y - strip.Y) * scale;
        foreach (var line in result.Lines)
        {
            var text = ImageReference.NormaliseRecognition(line.Text);
            if (OffsetOf(line, pointerX, pointerY, text) is not { } offset)
            {
                continue;
            }
            // Strict matches are tried before loose ones over the same line, so a loose reading
            // never beats a strict one that resolves.
            IEnumerable<System.Text.RegularExpressions.Match>[] passes =
                [ImageReference.Matches(text), ImageReference.LooseMatches(text)];
            foreach (var pass in passes)
            {
                foreach (var reference in pass)
                {
                    // The end test is inclusive, so a pointer offset just past a reference's last
                    // character still counts as on it.
                    if (offset < reference.Index || offset > reference.Index + reference.Length)
                    {
                        continue;
                    }
                    // Recognised text is only returned where it names a file that exists, unlike
                    // the accessibility route, whose result the caller must still check.
                    if (ImageReference.ResolveExisting(reference.Value, baseDirectory) is { } path)
                    {
                        Diagnostics.Log($"  [ocr] \"{reference.Value}\" -> {path}");
                        return path;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>The offset the pointer falls on within a recognised line, if so.</summary>
    private static int? OffsetOf(OcrLine line, double pointerX, double pointerY, string text)
    {
        var searchedFrom = 0;
        foreach (var word in line.Words)
        {
            // Words are located in order, each search starting after the previous word, so a
            // repeated word maps to its own occurrence.
            var at = text.IndexOf(word.Text, searchedFrom, StringComparison.Ordinal);
            if (at < 0)
            {
                // Normalisation can alter a word so it is not found; the running position stands
                // in, keeping later words roughly placed.
                at = searchedFrom;
            }
            // The pointer must be on the word down as well as across, or a word on a line above or
            // below at the same x would be taken.
            if (pointerX >= word.BoundingRect.Left && pointerX <= word.BoundingRect.Right &&
                pointerY >= word.BoundingRect.Top && pointerY <= word.BoundingRect.Bottom)
            {
                // The middle of the word, e.g. a word of 10 characters found at 4 gives offset 9.
                return at + word.Text.Length / 2;
            }
            searchedFrom = at + word.Text.Length;
        }
        return null;
    }

    private static System.Drawing.Rectangle StripAround(System.Drawing.Point point)
    {
        var screen = System.Windows.Forms.Screen.FromPoint(point).Bounds;
        var wanted = new System.Drawing.Rectangle(
            point.X - StripSize.Width / 2, point.Y - StripSize.Height / 2,
            StripSize.Width, StripSize.Height);
        // Clipped to the pointer's screen, so near an edge the strip is narrower or shorter than
        // StripSize.
        wanted.Intersect(screen);
        return wanted;
    }

    private static Bitmap Magnify(Bitmap source, int scale)
    {
        var larger = new Bitmap(source.Width * scale, source.Height * scale);
        using var graphics = System.Drawing.Graphics.FromImage(larger);
        // Nearest-neighbour keeps glyph edges hard rather than blurred; the half-pixel offset
        // stops the copy shifting by half a source pixel.
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        graphics.DrawImage(source, 0, 0, larger.Width, larger.Height);
        return larger;
    }

    private static async Task<OcrResult?> Recognise(Bitmap bitmap)
    {
        if (Engine is null)
        {
            return null;
        }
        try
        {
            using var memory = new MemoryStream();
            // Handed over as a BMP stream because the recogniser takes a SoftwareBitmap, which the
            // WinRT decoder produces from an encoded stream.
            bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
            using var stream = new InMemoryRandomAccessStream();
            using var writer = new DataWriter(stream);
            writer.WriteBytes(memory.ToArray());
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detached so that the stream stays usable for the decoder; the stream is rewound to
            // the start before decoding.
            writer.DetachStream();
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            using var software = await decoder.GetSoftwareBitmapAsync();
            return await Engine.RecognizeAsync(software);
        }
        catch (Exception e) when (e is IOException or ArgumentException
            or InvalidOperationException or OutOfMemoryException)
        {
            Diagnostics.Log($"  [ocr] recognition failed: {e.Message}");
            return null;
        }
    }
}
