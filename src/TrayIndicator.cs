using System;
using System.Drawing;
using System.Windows.Forms;
using Hoveur.Core;

namespace Hoveur.App
{
    /// <summary>The notification area icon: its tooltip names the modifier, and its menu is the tray menu.</summary>
    internal sealed class TrayIndicator : IDisposable
    {
        readonly NotifyIcon icon = new() { Icon = SystemIcons.Application, ContextMenuStrip = new ContextMenuStrip() };

        internal TrayIndicator()
        {
            var menu = icon.ContextMenuStrip!;
            // Built again at each opening, so the login check shows the registry as it is now.
            menu.Opening += (_, e) =>
            {
                Menu.Fill(menu);
                // A strip that was empty when asked to open is cancelled unless told otherwise.
                e.Cancel = false;
            };
            icon.DoubleClick += (_, _) => Menu.ShowSettings();

            Describe();
            SettingsStore.Observe(change =>
            {
                if (change == SettingsChange.Modifier) Describe();
            });
        }

        void Describe() => icon.Text = $"Hoveur: hold {HoverModifierInfo.Name(SettingsStore.Modifier)} and point at an image path";

        /// <summary>Shows or hides the icon.</summary>
        internal void Apply(bool show) => icon.Visible = show;

        /// <summary>Marks the icon while a preview shows.</summary>
        internal void ShowingPreview(bool showing)
            // The system icons are shared instances, so setting the same one again changes nothing.
            => icon.Icon = showing ? SystemIcons.Information : SystemIcons.Application;

        /// <summary>Removes the icon from the notification area.</summary>
        public void Dispose()
        {
            icon.ContextMenuStrip?.Dispose();
            icon.Dispose();
        }
    }
}
