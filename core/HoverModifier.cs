namespace Hoveur.Core;

/// <summary>The key a user holds to see a preview.</summary>
public enum HoverModifier
{
    /// <summary>The stored default: no key answers to it, so nothing previews until one is chosen.</summary>
    None,
    Control,
    Alt,
    Shift,
}

/// <summary>What each modifier is called and which key it is.</summary>
public static class HoverModifierInfo
{
    /// <summary>The label the tray hint and the settings show.</summary>
    public static string Name(HoverModifier modifier) => modifier switch
    {
        HoverModifier.Control => "Ctrl",
        HoverModifier.Alt => "Alt",
        HoverModifier.Shift => "Shift",
        _ => "None",
    };

    /// <summary>The Windows virtual-key code; 0, which no key answers to, for None.</summary>
    public static int VirtualKey(HoverModifier modifier) => modifier switch
    {
        HoverModifier.Control => 0x11,
        HoverModifier.Alt => 0x12,
        HoverModifier.Shift => 0x10,
        _ => 0,
    };

    /// <summary>A stored name back to its modifier; None for an unknown or hand-mangled name.</summary>
    public static HoverModifier Parse(string? name)
        // Matched by name only, so a number typed into the file is not taken for a modifier.
        => Enum.GetValues<HoverModifier>()
            .FirstOrDefault(modifier => string.Equals(modifier.ToString(), name?.Trim(), StringComparison.OrdinalIgnoreCase));
}
