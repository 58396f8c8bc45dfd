using System;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Threading;
using Hoveur.Core;

namespace Hoveur.App
{
    /// <summary>Polls the modifier and the element under the pointer, and drives the window.</summary>
    internal sealed class HoverLoop
    {
        readonly DispatcherTimer timer;
        readonly PreviewWindow panel;
        readonly TrayIndicator tray;
        string? displayed;
        /// <summary>Where the pointer was when the preview was last confirmed to apply.</summary>
        System.Drawing.Point? previewPoint;

        /// <summary>
        /// Identifies the most recent screen-text pass. Only the pass this is
        /// still set to may present.
        /// </summary>
        int generation;
        /// <summary>A pass is in flight. The timer keeps ticking meanwhile.</summary>
        bool reading;

        internal HoverLoop(PreviewWindow panel, TrayIndicator tray)
        {
            this.panel = panel;
            this.tray = tray;

            // Input priority lets each tick run ahead of ordinary rendering work, ten times a
            // second.
            timer = new DispatcherTimer(DispatcherPriority.Input)
            {
                Interval = TimeSpan.FromMilliseconds(100),
            };
            timer.Tick += (_, _) => Tick();

            SettingsStore.Observe(change =>
            {
                // A change of size or caption refits the window, and the current preview is
                // dropped so nothing is shown at a stale fit.
                if (change is SettingsChange.PreviewSize or SettingsChange.ShowCaption)
                {
                    panel.Apply(SettingsStore.PreviewSize, SettingsStore.ShowCaption);
                    Hide();
                }
            });
        }

        internal void Start() => timer.Start();

        void Tick()
        {
            // Every tick is timed, and only ticks of 5 ms or more are logged.
            long begun = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                // Releasing the modifier always ends the preview before anything else is looked
                // at.
                if (!Win32.IsKeyDown(HoverModifierInfo.VirtualKey(SettingsStore.Modifier)))
                {
                    Hide();
                    return;
                }

                var point = Win32.CursorPosition();

                // The owning process is found by identifier and compared by name.
                uint processId = Win32.ProcessAt(point);
                if (IgnoredProcesses.Contains(processId))
                {
                    Hide();
                    return;
                }

                var element = ScreenTextReader.ElementAt(point);
                var baseDirectory = element != null ? ScreenTextReader.DocumentDirectory(element) : null;
                // Relative paths can also resolve against directories tied to the process under
                // the pointer.
                ImageReference.AdditionalRoots = ProcessRoots.Directories(processId);

                if (element != null)
                {
                    var file = ScreenTextReader.ImageAt(element, point, baseDirectory);
                    if (file is not null)
                    {
                        Diagnostics.Log($"  [uia] matched {file}");
                        // Accessibility data wins when it matches; screen text is read only when
                        // it finds nothing or the match cannot be shown.
                        if (Present(file, point)) return;

                        // The path is real but the picture could not be shown,
                        // and the text beside the pointer may still name one.
                        Diagnostics.Log($"  [uia] could not be shown; reading the screen instead");
                    }
                }

                // A standing preview falls once the pointer leaves its line.
                if (previewPoint is { } standing && HoverGeometry.MovedOffLine(standing.Y, point.Y))
                {
                    Hide();
                }

                // A pass runs even while a preview stands, so the text under the pointer can
                // replace it.
                Recognise(point, baseDirectory);
            }
            finally
            {
                double ms = System.Diagnostics.Stopwatch.GetElapsedTime(begun).TotalMilliseconds;
                if (ms >= 5) Diagnostics.Log($"  [tick] {ms:F0} ms");
            }
        }

        void Recognise(System.Drawing.Point point, string? baseDirectory)
        {
            // A pass in flight blocks new ones, so ticks never pile up recognition work.
            if (reading || !ScreenTextReader.IsAvailable) return;
            reading = true;

            // A single request is outstanding at any time; its number settles
            // whether its answer may still present.
            int pass = ++generation;
            _ = Task.Run(async () =>
            {
                try
                {
                    if (await ScreenTextReader.RecogniseAt(point, baseDirectory) is not { } found) return;
                    await panel.Dispatcher.InvokeAsync(() =>
                    {
                        // This runs on the UI thread, the same thread that bumps the generation,
                        // so the compare needs no lock.
                        if (pass != generation) return;

                        // The pointer and the modifier are read again at this point for
                        // the same reason the whole pass can be stale.
                        var arrived = Win32.CursorPosition();
                        if (!Win32.IsKeyDown(HoverModifierInfo.VirtualKey(SettingsStore.Modifier))) return;
                        if (!HoverGeometry.AnswerStillApplies(point.X, point.Y, arrived.X, arrived.Y)) return;

                        Present(found, arrived);
                    });
                }
                finally { reading = false; }
            });
        }

        bool Present(string path, System.Drawing.Point point)
        {
            // The same path is already showing; only where it applies moves.
            if (path == displayed) { previewPoint = point; return true; }

            // Nothing is fetched from the network merely by pointing at it
            // unless the settings allow it.
            if (ImageReference.IsRemote(path) && !SettingsStore.LoadRemoteImages) { Hide(); return false; }

            if (!panel.Show(path, point))
            {
                // The file resolved but the picture would not decode. Leaving the
                // last preview up would present as though Hoveur were working, so
                // say nothing is here.
                Hide();
                return false;
            }

            // The path is recorded only after a successful show, so a failed decode is retried on
            // the next tick.
            displayed = path;
            previewPoint = point;
            tray.ShowingPreview(true);
            return true;
        }

        void Hide()
        {
            // Clearing the path lets the same image be shown again after it has been hidden.
            displayed = null;
            previewPoint = null;
            panel.Hide();
            tray.ShowingPreview(false);
        }
    }
}
