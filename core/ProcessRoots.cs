using System.Diagnostics;

namespace Hoveur.Core;

/// <summary>Folders tied to a process, that a relative path in its window may resolve against.</summary>
public static class ProcessRoots
{
    /// <summary>
    /// The folder of the process's executable; empty for id 0, or a process that is gone or cannot
    /// be read. It never throws, since the hover loop asks on every tick.
    /// </summary>
    public static IReadOnlyList<string> Directories(uint processId)
    {
        if (processId == 0)
        {
            return [];
        }
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return Path.GetDirectoryName(process.MainModule?.FileName) is { Length: > 0 } folder ? [folder] : [];
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return [];
        }
    }
}
