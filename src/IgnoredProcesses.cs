using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Hoveur.App
{
    /// <summary>Applications Hoveur must never look into.</summary>
    /// <remarks>
    /// Held in the process rather than read from settings on every hover, so
    /// the membership test never has to touch the settings store: that test
    /// runs on the polling timer's tick. <see cref="Reload"/> rereads it.
    /// </remarks>
    public static class IgnoredProcesses
    {
        /// <summary>The ignore list, compared without regard to case. Empty means nothing is ignored.</summary>
        static HashSet<string> ignored = Build();

        /// <summary>Reread from settings after the list changes.</summary>
        public static void Reload()
        {
            // The set is swapped whole instead of edited, so a tick in progress reads either the
            // old list or the new one.
            ignored = Build();
            // Names are dropped too, so entries cached against the old list are looked up again.
            Names.Clear();
        }

        /// <summary>True when nothing has been configured.</summary>
        public static bool IsEmpty => ignored.Count == 0;

        /// <summary>The current ignore list, for the settings pane.</summary>
        /// <remarks>
        /// Rendered from this run's own set, so a name typed by hand shows in
        /// the form it will be compared in.
        /// </remarks>
        public static string Summary => string.Join(", ", ignored);

        /// <summary>True when the application owning this process is on the list.</summary>
        /// <remarks>
        /// The usual outcome — a process that is not ignored, with nothing
        /// ignored at all in many runs — costs a dictionary probe rather than
        /// an OpenProcess.
        /// </remarks>
        public static bool Contains(uint processId)
        {
            // Identifier 0 never names an owning application here, and an empty list makes every
            // lookup needless.
            if (ignored.Count == 0 || processId == 0) return false;

            // A name is looked up once per identifier and kept; an identifier later reused by
            // another process keeps the first name until Reload.
            var name = Names.GetOrAdd(processId, static id =>
            {
                try
                {
                    using var process = Process.GetProcessById((int)id);
                    return process.ProcessName;
                }
                // The process has exited between the hit and this look, which
                // means there is nothing here to be ignoring.
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                {
                    // An empty name is cached as well, so an exited process is not queried again.
                    return string.Empty;
                }
            });

            // Process names have no ".exe", which is why Build strips it from the settings.
            return name.Length > 0 && ignored.Contains(name);
        }

        /// <summary>Process names keyed by process identifier.</summary>
        static readonly ConcurrentDictionary<uint, string> Names = new();

        /// <summary>The settings as compared against: case-insensitive and
        /// without a trailing ".exe".</summary>
        static HashSet<string> Build()
            => SettingsStore.IgnoredApplications
                .Select(name => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? name[..^4]
                    : name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
