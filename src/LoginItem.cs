using System;
using System.Diagnostics;
using Microsoft.Win32;
using Hoveur.Core;

namespace Hoveur.App
{
    /// <summary>Whether Hoveur starts with Windows, per the current user.</summary>
    /// <remarks>
    /// This is the HKCU Run key and nothing else. The key is read at the next logon,
    /// so setting this only writes the value.
    /// </remarks>
    public static class LoginItem
    {
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "Hoveur";

        /// <summary>The command Windows runs at logon: this executable's path, quoted.</summary>
        static string? Command
        {
            get
            {
                // MainModule is tried only when ProcessPath is null.
                string? path = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
                // Quoting keeps a path with spaces as a single command at logon.
                return path is null ? null : $"\"{path}\"";
            }
        }

        /// <summary>True when the system is going to start Hoveur at the next logon.</summary>
        public static bool IsEnabled
        {
            get
            {
                try
                {
                    using var run = Registry.CurrentUser.OpenSubKey(Key);
                    // A value that is present but empty counts as disabled.
                    return (run?.GetValue(Name) as string)?.Length > 0;
                }
                // The key may be absent or locked by policy, in which case Hoveur is
                // plainly not going to start at login.
                catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
                {
                    return false;
                }
            }
            set
            {
                try
                {
                    // CreateSubKey opens the key if it exists and creates it if it does not.
                    using var run = Registry.CurrentUser.CreateSubKey(Key, writable: true);
                    if (run is null) return;
                    // With no resolvable path, enabling writes nothing and leaves things as they
                    // were.
                    if (value && Command is { } command) run.SetValue(Name, command);
                    else if (!value) run.DeleteValue(Name, throwOnMissingValue: false);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
                {
                    Diagnostics.Log($"Hoveur: could not change the login item: {ex.Message}");
                }
            }
        }
    }
}
