namespace Hoveur.Core;

/// <summary>Windows path rules as plain string rules, so they answer the same on any system.</summary>
public static class WindowsPath
{
    /// <summary>
    /// True for a drive-rooted path (C:\…, C:/…) and a UNC path (\\server\share\…); false for a
    /// relative, a drive-relative (C:x) and a current-drive (\x) one.
    /// </summary>
    public static bool IsAbsolute(string path)
        => path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/'
            || path.Length >= 3 && path.StartsWith(@"\\", StringComparison.Ordinal) && path[2] != '\\';
}
