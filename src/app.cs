using System;
using System.Linq;
using Hoveur.Core;

namespace Hoveur.App
{
    /// <summary>The running application.</summary>
    public partial class App : System.Windows.Application
    {
        TrayIndicator? tray;
        PreviewWindow? panel;
        HoverLoop? loop;
        SettingsWindow? settings;

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);

            // Diagnostics stay quiet unless the process was launched with --debug among its
            // arguments.
            Diagnostics.Verbose = e.Args.Contains("--debug");

            // Other copies are dealt with before this one creates its window and tray icon.
            CloseOlderCopies();

            panel = new PreviewWindow();
            tray = new TrayIndicator();
            loop = new HoverLoop(panel, tray);

            // The indicator takes the stored setting at once, and the observer below keeps it in
            // step with later changes.
            tray.Apply(SettingsStore.ShowTrayIndicator);
            SettingsStore.Observe(change =>
            {
                if (change == SettingsChange.ShowTrayIndicator)
                {
                    tray.Apply(SettingsStore.ShowTrayIndicator);
                }
            });

            // Polling starts only after the window, the tray and the settings observer all exist.
            loop.Start();

            if (!ScreenTextReader.IsAvailable)
            {
                // Say so up front: the tell is otherwise a quiet absence of
                // anything to point at.
                Diagnostics.Log("[ocr] no engine for this machine's languages; Electron apps will not resolve");
            }
        }

        /// <summary>
        /// Ends any other instance of Hoveur that is already running, so an
        /// update or a second launch leaves exactly one copy.
        ///
        /// A process that will not close is terminated. A failure to find or
        /// end one copy does not stop the next from being dealt with.
        /// </summary>
        static void CloseOlderCopies()
        {
            // This process also matches the name, so its own identifier is kept to skip it.
            int itself = Environment.ProcessId;

            foreach (var process in System.Diagnostics.Process.GetProcessesByName("hoveur"))
            {
                try
                {
                    if (process.Id == itself)
                    {
                        continue;
                    }

                    // CloseMainWindow asks the process over its message pump.
                    // One that cannot be asked, or does not exit when asked, is ended outright.
                    if (!process.CloseMainWindow() || !process.WaitForExit(TimeSpan.FromSeconds(2)))
                    {
                        process.Kill();
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception)
                {
                    // The process left before it could be asked to close, or the
                    // account lacks rights over it. Either way there is nothing
                    // left running to coordinate with.
                    continue;
                }
                finally
                {
                    // Each Process holds a handle, released whether the copy was skipped, asked,
                    // ended or failed.
                    process.Dispose();
                }
            }
        }

        internal void OpenSettings()
        {
            // A window that has been closed cannot be shown again, so a fresh one replaces it.
            if (settings == null || !settings.IsLoaded)
            {
                settings = new SettingsWindow();
                // Clearing the field on close makes the next request build a new window.
                settings.Closed += (_, _) => settings = null;
            }
            settings.Show();
            settings.Activate();
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // Disposing the tray removes its icon when Hoveur exits.
            tray?.Dispose();
            base.OnExit(e);
        }
    }
}
