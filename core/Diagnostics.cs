namespace Hoveur.Core;

/// <summary>Diagnostic lines, written only when verbose logging is on.</summary>
public static class Diagnostics
{
    /// <summary>Off unless the app was started with --debug.</summary>
    public static bool Verbose { get; set; }

    /// <summary>Where a line goes; standard error unless replaced.</summary>
    public static Action<string> Sink { get; set; } = line => Console.Error.WriteLine(line);

    public static void Log(string line)
    {
        if (Verbose)
        {
            Sink(line);
        }
    }
}
