using System.IO;
using System.Text.Json;
using Hoveur.Core;

namespace Hoveur.App;

/// <summary>
/// Settings the owner changes, persisted as JSON in the user's application data.
///
/// The size is the one clamped here: it is persisted, and a stored value must be
/// read back as the size it stands for.
/// </summary>
public static class SettingsStore
{
    /// <summary>
    /// Under the roaming application data folder.
    /// </summary>
    private static readonly string Directory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "hoveur");

    private static readonly string File = Path.Combine(Directory, "settings.json");

    /// <summary>Indented, so that the file can be read and edited by hand.</summary>
    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

    private static readonly object Gate = new();

    /// <summary>
    /// Loaded in the static initialiser, before any property or observer is used.
    /// </summary>
    private static Model current = Load();

    /// <summary>Told of each change.</summary>
    private static readonly List<Action<SettingsChange>> Observers = [];

    /// <summary>The settings as they are now; loaded from the file at first use.</summary>
    private sealed record Model
    {
        public double PreviewWidth { get; init; } = 220;
        public bool ShowCaption { get; init; } = true;
        public bool LoadRemoteImages { get; init; } = true;

        /// <summary>
        /// By name rather than by number, so that a renumbering of the enum does not
        /// misread the stored setting.
        /// </summary>
        public string Modifier { get; init; } = HoverModifier.None.ToString();

        /// <summary>Names of the applications to ignore.</summary>
        public string[] IgnoredApplications { get; init; } = [];

        public bool ShowTrayIndicator { get; init; } = true;
    }

    private static Model Load()
    {
        try
        {
            if (System.IO.File.Exists(File))
            {
                // A file containing "null" deserialises to null and falls back to defaults too.
                return JsonSerializer.Deserialize<Model>(System.IO.File.ReadAllText(File)) ?? new Model();
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            Diagnostics.Log($"[settings] unreadable, using defaults: {e.Message}");
        }
        // Reached both when there is no file and when it could not be read; the defaults are not
        // written until a setting changes.
        return new Model();
    }

    private static void Save()
    {
        try
        {
            // Created each time, since the folder may not exist on first save or may have been
            // removed.
            System.IO.Directory.CreateDirectory(Directory);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(current, Format));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diagnostics.Log($"[settings] could not be written: {e.Message}");
        }
    }

    public static double PreviewWidth
    {
        // Clamped on read as well, so a hand-edited or out-of-range stored width is shown as the
        // size it stands for.
        get => PreviewLayout.SizeForWidth(current.PreviewWidth).Width;
        set
        {
            var clamped = PreviewLayout.SizeForWidth(value).Width;
            // Compared against the clamped current width, so a request that clamps to the same
            // size saves and announces nothing.
            if (Math.Abs(clamped - PreviewWidth) < 0.5)
            {
                return;
            }
            Update(model => model with { PreviewWidth = clamped }, SettingsChange.PreviewSize);
        }
    }

    public static Hoveur.Core.Size PreviewSize => PreviewLayout.SizeForWidth(PreviewWidth);

    public static bool ShowCaption
    {
        get => current.ShowCaption;
        set
        {
            if (value == current.ShowCaption)
            {
                return;
            }
            Update(model => model with { ShowCaption = value }, SettingsChange.ShowCaption);
        }
    }

    /// <summary>
    /// Whether the notification area keeps an indicator showing which modifier is set.
    /// </summary>
    public static bool ShowTrayIndicator
    {
        get => current.ShowTrayIndicator;
        set
        {
            if (value == current.ShowTrayIndicator)
            {
                return;
            }
            Update(model => model with { ShowTrayIndicator = value }, SettingsChange.ShowTrayIndicator);
        }
    }

    /// <summary>
    /// Whether references to other machines may be fetched and shown.
    /// </summary>
    public static bool LoadRemoteImages
    {
        get => current.LoadRemoteImages;
        set
        {
            if (value == current.LoadRemoteImages)
            {
                return;
            }
            Update(model => model with { LoadRemoteImages = value }, SettingsChange.LoadRemoteImages);
        }
    }

    public static HoverModifier Modifier
    {
        // Parsed from the stored name.
        get => HoverModifierInfo.Parse(current.Modifier);
        set
        {
            if (value == Modifier)
            {
                return;
            }
            Update(model => model with { Modifier = value.ToString() }, SettingsChange.Modifier);
        }
    }

    public static IReadOnlyList<string> IgnoredApplications
    {
        get => current.IgnoredApplications;
        set
        {
            var cleaned = value.Select(name => name.Trim()).Where(name => name.Length > 0).ToArray();
            // Compared case-insensitively, so a change of case alone leaves the stored names as
            // they were.
            if (cleaned.AsSpan().SequenceEqual(current.IgnoredApplications, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }
            Update(model => model with { IgnoredApplications = cleaned }, SettingsChange.IgnoredApplications);
            // Runs after observers have been told, outside the gate.
            IgnoredProcesses.Reload();
        }
    }

    /// <summary>
    /// Everything that holds a copy of the settings is told of each change.
    ///
    /// The observers run outside the gate and may write back.
    /// </summary>
    public static void Observe(Action<SettingsChange> body)
    {
        lock (Gate)
        {
            Observers.Add(body);
        }
    }

    private static void Announce(SettingsChange change)
    {
        Action<SettingsChange>[] observers;
        lock (Gate)
        {
            // A snapshot, so an observer registered during an announcement joins the next one
            // rather than this loop.
            observers = [.. Observers];
        }
        // Outside the gate: observers are free to read the settings, and a write
        // back re-enters the gate.
        foreach (var observer in observers)
        {
            observer(change);
        }
    }

    /// <summary>
    /// Changes the settings under the gate, saves them once, then tells the
    /// observers, one named change at a time.
    /// </summary>
    private static void Update(Func<Model, Model> change, SettingsChange announcement)
    {
        lock (Gate)
        {
            // Every change is a new record replacing the old, so a reader holding the previous
            // Model never sees it half-changed.
            current = change(current);
            // Written while the gate is held, so two updates cannot interleave their saves and
            // leave an older state on disk.
            Save();
        }
        Announce(announcement);
    }
}
