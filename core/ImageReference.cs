using System.Text.RegularExpressions;

namespace Hoveur.Core;

/// <summary>
/// The rule book of the program's main job: finding image references in the text under the
/// pointer, and turning one into the path or URL to show.
/// </summary>
public static class ImageReference
{
    /// <summary>The extensions WPF decodes.</summary>
    const string Extensions = "(?:png|jpe?g|gif|bmp|tiff?|ico)";
    const string Extension = @"\." + Extensions;

    /// <summary>A folder or file name: no space, quote, bracket, wildcard or separator in it.</summary>
    const string Name = @"[^\s""'<>()\[\]{}|*?:\\/]+";

    /// <summary>As <see cref="Name"/>, but with single spaces inside, as in "My Pictures".</summary>
    const string SpacedName = Name + "(?: " + Name + ")*?";

    /// <summary>A URL's scheme, a drive or a UNC root; none for a relative path.</summary>
    const string Root = @"(?:(?:https?|file):/{2,3}(?:[a-z]:/)?|[a-z]:[\\/]|\\\\)?";

    /// <summary>A reference does not start inside a longer name, nor run on into one.</summary>
    const string Before = @"(?<![\w.\\/:~%-])";
    const string After = @"(?![\w\\/]|\.\w)";

    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    static readonly Regex Strict = new(Before + Root + $@"(?:{Name}[\\/])*{Name}{Extension}" + After, Options);
    static readonly Regex Loose = new(Before + Root + $@"(?:{SpacedName}[\\/])*{SpacedName}{Extension}" + After, Options);
    static readonly Regex EndsInImage = new(Extension + "$", Options);
    static readonly Regex LineBreak = new(@"\r\n|\r|\n");

    /// <summary>What text recognition puts around a path's separators, a drive's colon and an extension's dot.</summary>
    static readonly Regex SpacedSeparator = new(@" *([\\/]) *");
    static readonly Regex SpacedColon = new(@" *: *(?=[\\/])");
    static readonly Regex SpacedDot = new($@" *\. *(?={Extensions}(?!\w))", Options);

    /// <summary>Folders tied to the process under the pointer, where a relative reference is also looked for.</summary>
    public static IReadOnlyList<string> AdditionalRoots { get; set; } = [];

    /// <summary>True for a reference to another machine: an http or https URL, or a UNC path.</summary>
    public static bool IsRemote(string path) => IsWebAddress(path) || path.StartsWith(@"\\", StringComparison.Ordinal) && WindowsPath.IsAbsolute(path);

    static bool IsWebAddress(string path)
        => path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>Each image reference in the text, without the punctuation around it.</summary>
    public static IEnumerable<Match> Matches(string text) => Strict.Matches(text);

    /// <summary>For recognised screen text, after the strict matches: a name may hold single spaces.</summary>
    public static IEnumerable<Match> LooseMatches(string text) => Loose.Matches(text);

    /// <summary>Undoes the spaces text recognition puts into a path, and nothing else.</summary>
    public static string NormaliseRecognition(string line)
        => SpacedDot.Replace(SpacedColon.Replace(SpacedSeparator.Replace(line, "$1"), ":"), ".");

    /// <summary>The reference whose span holds the offset, its end included; else null.</summary>
    public static string? ReferenceAt(string text, int offset)
        => Strict.Matches(text).FirstOrDefault(match => match.Index <= offset && offset <= match.Index + match.Length)?.Value;

    /// <summary>
    /// Where a control wrapped a long path over lines: the offset's line joined with the lines
    /// before and after it, and the reference that then covers the offset's character; else null.
    /// </summary>
    public static string? ReferenceAcrossWrappedLines(string text, int offset)
    {
        var starts = new List<int> { 0 };
        var ends = new List<int>();
        foreach (Match lineBreak in LineBreak.Matches(text))
        {
            ends.Add(lineBreak.Index);
            starts.Add(lineBreak.Index + lineBreak.Length);
        }
        ends.Add(text.Length);

        // The offset at a line's break belongs to the line it ends.
        var line = 0;
        while (line < ends.Count - 1 && ends[line] < offset)
        {
            line++;
        }
        var first = Math.Max(line - 1, 0);
        var last = Math.Min(line + 1, ends.Count - 1);
        var joined = LineBreak.Replace(text[starts[first]..ends[last]], "");
        // The offset's place in the joined text: the line before it, then its own line up to it.
        var at = (line > first ? ends[first] - starts[first] : 0) + Math.Max(offset - starts[line], 0);
        return ReferenceAt(joined, at);
    }

    /// <summary>
    /// The absolute path or URL to show for a reference, else null. A URL or an absolute path
    /// stands as it is, its existence proven by the caller's decoding; a relative one resolves to
    /// the first of the base directory and <see cref="AdditionalRoots"/> that holds the file.
    /// Only image extensions are taken, unless lenient.
    /// </summary>
    public static string? Previewable(string reference, string? baseDirectory, bool lenient = false)
    {
        if (!lenient && !EndsInImage.IsMatch(reference))
        {
            return null;
        }
        if (IsWebAddress(reference) || WindowsPath.IsAbsolute(reference))
        {
            return reference;
        }
        if (reference.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            return Uri.TryCreate(reference, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : null;
        }
        foreach (var root in AdditionalRoots.Prepend(baseDirectory))
        {
            // File.Exists answers false for a malformed path, so only a real file's path is made full.
            if (root is not null && Path.Combine(root, reference) is var candidate && File.Exists(candidate))
            {
                return Path.GetFullPath(candidate);
            }
        }
        return null;
    }

    /// <summary>As <see cref="Previewable"/>, but a local path only where the file exists; a web address as it is.</summary>
    public static string? ResolveExisting(string reference, string? baseDirectory)
        => Previewable(reference, baseDirectory) is { } found && (IsWebAddress(found) || File.Exists(found)) ? found : null;
}
