namespace Hoveur.Core;

/// <summary>Which setting a change announced to the settings' observers touched.</summary>
public enum SettingsChange
{
    PreviewSize,
    ShowCaption,
    ShowTrayIndicator,
    LoadRemoteImages,
    Modifier,
    IgnoredApplications,
}
