/*
 * Tests for the settings store and the ignore list, all sharing one settings file in the user's
 * application data folder. The static constructor writes that file before SettingsStore is first
 * read here and records what was loaded; each test then changes the store and checks what is saved
 * or announced.
 */
using System.Diagnostics;
using Hoveur.App;
using Hoveur.Core;
using Xunit;

namespace Hoveur.Tests;

/// <summary>
/// The settings and the ignore list share SettingsStore's one loaded state, so their tests run
/// in this one class, in turn, after the file below is written by hand.
/// </summary>
public class SettingsTests
{
    static readonly string File = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "hoveur", "settings.json");

    /// <summary>The settings as first read, before any test changes them.</summary>
    static readonly (double Width, bool Caption, HoverModifier Modifier) Loaded;

    static SettingsTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        // A width of 5000 lies above the maximum, so it is expected to load as 560.
        System.IO.File.WriteAllText(File, """{ "PreviewWidth": 5000, "ShowCaption": false, "Modifier": "Shift" }""");
        Loaded = (SettingsStore.PreviewWidth, SettingsStore.ShowCaption, SettingsStore.Modifier);
    }

    [Fact]
    public void HandWrittenFileIsReadAndChangesAreWrittenAtOnce()
    {
        Assert.Equal((PreviewLayout.MaxWidth, false, HoverModifier.Shift), Loaded);

        SettingsStore.ShowTrayIndicator = false;
        // Width 1 is expected to be saved clamped to the 140 minimum.
        SettingsStore.PreviewWidth = 1;

        var written = System.IO.File.ReadAllText(File);
        Assert.Contains("\"ShowTrayIndicator\": false", written);
        Assert.Contains($"\"PreviewWidth\": {PreviewLayout.MinWidth}", written);
    }

    [Fact]
    public void ObserversAreToldOncePerRealChange()
    {
        var told = new List<SettingsChange>();
        SettingsStore.Observe(told.Add);

        SettingsStore.PreviewWidth = 300;
        // The observer is expected to hear one PreviewSize, not two, so 300.2 counts as no real
        // change after 300; the repeated Alt and the list differing only in case likewise raise
        // nothing.
        SettingsStore.PreviewWidth = 300.2;
        SettingsStore.Modifier = HoverModifier.Alt;
        SettingsStore.Modifier = HoverModifier.Alt;
        SettingsStore.IgnoredApplications = ["Paint"];
        SettingsStore.IgnoredApplications = ["PAINT"];

        Assert.Equal([SettingsChange.PreviewSize, SettingsChange.Modifier, SettingsChange.IgnoredApplications], told);
    }

    [Fact]
    public void IgnoreListIsCleanedAndComparedWithoutCase()
    {
        using var itself = Process.GetCurrentProcess();
        var id = (uint)itself.Id;
        SettingsStore.IgnoredApplications = ["notepad"];
        Assert.False(IgnoredProcesses.Contains(id));

        // Padding is expected to be trimmed, blank entries dropped and ".EXE" stripped, leaving
        // two names.
        SettingsStore.IgnoredApplications = [" notepad ", "", "  ", itself.ProcessName.ToUpperInvariant() + ".EXE"];

        Assert.Equal(2, SettingsStore.IgnoredApplications.Count);
        Assert.Equal($"notepad, {itself.ProcessName.ToUpperInvariant()}", IgnoredProcesses.Summary);
        Assert.True(IgnoredProcesses.Contains(id));
        // Id 0 names no process, so it is expected never to count as ignored.
        Assert.False(IgnoredProcesses.Contains(0));
    }
}
