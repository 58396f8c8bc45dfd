/*
 * Shows the stored settings in the window's controls, then writes each control's change straight
 * to SettingsStore. The constructor fills every control first and only then attaches handlers, and
 * the size and caption handlers redraw the sample card from the store's values after writing them.
 */
using System;
using System.Windows.Controls;
using Hoveur.Core;

namespace Hoveur.App
{
    /// <summary>
    /// Every setting, each written as soon as its control changes; the store saves it and tells
    /// its observers.
    /// </summary>
    public partial class SettingsWindow : System.Windows.Window
    {
        public SettingsWindow()
        {
            InitializeComponent();

            // The slider's range is the one PreviewLayout.SizeForWidth clamps to, 140 to 560.
            PreviewWidth.Minimum = PreviewLayout.MinWidth;
            PreviewWidth.Maximum = PreviewLayout.MaxWidth;
            PreviewWidth.Value = SettingsStore.PreviewWidth;
            ShowCaption.IsChecked = SettingsStore.ShowCaption;
            LoadRemoteImages.IsChecked = SettingsStore.LoadRemoteImages;
            // One item per enum value, None included, each tagged with its modifier so the
            // selection handler reads it back without parsing the label.
            foreach (var modifier in Enum.GetValues<HoverModifier>())
            {
                Modifier.Items.Add(new ComboBoxItem
                {
                    Content = HoverModifierInfo.Name(modifier),
                    Tag = modifier,
                    IsSelected = modifier == SettingsStore.Modifier,
                });
            }
            IgnoredApplications.Text = IgnoredProcesses.Summary;
            ShowTrayIndicator.IsChecked = SettingsStore.ShowTrayIndicator;
            Sample.Show(SettingsStore.PreviewSize, SettingsStore.ShowCaption);

            // Hooked up after the values are set, so showing them writes nothing back.
            PreviewWidth.ValueChanged += (_, e) =>
            {
                SettingsStore.PreviewWidth = e.NewValue;
                // The sample takes its size from the store rather than from the raw slider value.
                Sample.Show(SettingsStore.PreviewSize, SettingsStore.ShowCaption);
            };
            ShowCaption.Click += (_, _) =>
            {
                // IsChecked is a nullable bool, so comparing with true turns an unset state into
                // false.
                SettingsStore.ShowCaption = ShowCaption.IsChecked == true;
                Sample.Show(SettingsStore.PreviewSize, SettingsStore.ShowCaption);
            };
            LoadRemoteImages.Click += (_, _) => SettingsStore.LoadRemoteImages = LoadRemoteImages.IsChecked == true;
            Modifier.SelectionChanged += (_, _) => SettingsStore.Modifier = (HoverModifier)((ComboBoxItem)Modifier.SelectedItem).Tag;
            // Every keystroke writes the list, and the comma-split pieces keep their spaces and
            // empty entries, which SettingsTests expect the store to trim and drop.
            IgnoredApplications.TextChanged += (_, _) => SettingsStore.IgnoredApplications = IgnoredApplications.Text.Split(',');
            ShowTrayIndicator.Click += (_, _) => SettingsStore.ShowTrayIndicator = ShowTrayIndicator.IsChecked == true;
        }
    }
}
