namespace Hoveur.Core;

public readonly record struct Size(double Width, double Height);

/// <summary>A box whose Y is counted from the bottom of what holds it.</summary>
public readonly record struct Rect(double X, double Y, double Width, double Height);

/// <summary>
/// The preview card's geometry, in the card's own units, with Y counted from the card's bottom.
/// </summary>
public static class PreviewLayout
{
    public const double MinWidth = 140;
    public const double MaxWidth = 560;

    /// <summary>Height over width, the same at every size.</summary>
    const double Aspect = 0.75;
    const double Margin = 8;
    const double CaptionHeight = 20;

    /// <summary>The card for a requested width, clamped to the range the settings offer.</summary>
    public static Size SizeForWidth(double width)
    {
        var clamped = Math.Clamp(width, MinWidth, MaxWidth);
        return new Size(clamped, Math.Round(clamped * Aspect));
    }

    /// <summary>The picture's box within the margin, above the caption bar when a caption shows.</summary>
    public static Rect Image(Size size, bool caption)
    {
        var captionBar = Caption(size);
        var bottom = caption ? captionBar.Y + captionBar.Height + Margin / 2 : Margin;
        return new Rect(Margin, bottom, size.Width - 2 * Margin, size.Height - Margin - bottom);
    }

    /// <summary>The caption's bar along the bottom of the card.</summary>
    public static Rect Caption(Size size) => new(Margin, Margin / 2, size.Width - 2 * Margin, CaptionHeight);

    /// <summary>The box a message line may fill.</summary>
    public static Rect Message(Size size) => new(Margin, Margin, size.Width - 2 * Margin, size.Height - 2 * Margin);

    /// <summary>The pixel width to decode a picture at: never wider than the card.</summary>
    public static int DecodePixels(Size size) => (int)size.Width;
}
