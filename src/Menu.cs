/*
 * Builds the tray's context menu: a disabled hint naming the configured modifier, then settings, a
 * login-at-startup toggle and quit, with separators between the groups.
 */
using System.Windows.Forms;
using Hoveur.Core;

namespace Hoveur.App
{
    /// <summary>The tray menu: settings, a login item switch, and quit.</summary>
    /// <remarks>
    /// This is a native ContextMenuStrip rather than a WPF one.
    /// </remarks>
    internal static class Menu
    {
        internal static void Fill(ContextMenuStrip menu)
        {
            // Clearing first lets Fill run again to pick up a changed modifier or login state
            // without duplicating entries.
            menu.Items.Clear();

            var instruction = new ToolStripMenuItem($"Hold {HoverModifierInfo.Name(SettingsStore.Modifier)} and point at an image path")
            {
                Enabled = false,
            };
            menu.Items.Add(instruction);
            menu.Items.Add(new ToolStripSeparator());

            var settings = new ToolStripMenuItem("Settings…");
            settings.Click += (_, _) => ShowSettings();
            menu.Items.Add(settings);

            // The check reflects the Run key when Fill runs; the click toggles by rereading the
            // key, not this check.
            var login = new ToolStripMenuItem("Open at Login") { Checked = LoginItem.IsEnabled };
            login.Click += (_, _) => LoginItem.IsEnabled = !LoginItem.IsEnabled;
            menu.Items.Add(login);

            menu.Items.Add(new ToolStripSeparator());

            var quit = new ToolStripMenuItem("Quit Hoveur");
            quit.Click += (_, _) => System.Windows.Application.Current.Shutdown();
            menu.Items.Add(quit);
        }

        /// <summary>
        /// The cast yields null when the running application is not App, and then nothing opens.
        /// </summary>
        internal static void ShowSettings()
            => (System.Windows.Application.Current as App)?.OpenSettings();
    }
}
